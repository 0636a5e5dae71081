// Stand-in for MelonLoader's preferences: categories of typed entries kept as TOML in
// UserData/MelonPreferences.cfg (read and written with Tomlet). A value already in the file is what
// an entry starts with; Save writes every category with the descriptions as comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader.Preferences
{
    /// <summary>Checks an entry's values; the mod passes none.</summary>
    public abstract class ValueValidator { }
}

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();
        private static TomlDocument _file;

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var cat = _categories.FirstOrDefault(c => c.Identifier == identifier);
            if (cat != null) return cat;
            cat = new MelonPreferences_Category(identifier);
            _categories.Add(cat);
            return cat;
        }

        /// <summary>Writes every category, keeping categories in the file that nothing created.</summary>
        public static void Save()
        {
            var doc = TomlDocument.CreateEmpty();
            foreach (var kv in File())
                if (_categories.All(c => c.Identifier != kv.Key)) doc.PutValue(kv.Key, kv.Value);
            foreach (var cat in _categories)
            {
                var table = new TomlTable();
                foreach (var e in cat.Entries)
                {
                    TomlValue v = e.ToToml();
                    if (!string.IsNullOrEmpty(e.Description)) v.Comments.PrecedingComment = e.Description;
                    table.PutValue(e.Identifier, v);
                }
                doc.PutValue(cat.Identifier, table);
            }
            _file = doc;
            System.IO.File.WriteAllText(FilePath, doc.SerializedValue);
        }

        private static TomlDocument File()
        {
            if (_file != null) return _file;
            try { _file = System.IO.File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty(); }
            catch (Exception e)
            {
                Console.WriteLine($"[MelonLoader] [WARNING] {FilePath} couldn't be read ({e.Message}); using defaults");
                _file = TomlDocument.CreateEmpty();
            }
            return _file;
        }

        internal static TomlValue Stored(string category, string key) =>
            File().TryGetValue(category, out var t) && t is TomlTable table && table.TryGetValue(key, out var v) ? v : null;
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        /// <summary>
        /// display_name, is_hidden, dont_save_default, validator and oldIdentifier are ignored
        /// here, so Save writes every entry even at its default and nothing stored under
        /// oldIdentifier is carried over, unlike MelonLoader.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false,
            Preferences.ValueValidator validator = null, string oldIdentifier = null)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value };
            TomlValue stored = MelonPreferences.Stored(Identifier, identifier);
            if (stored != null)
            {
                try { entry.Value = TomletMain.To<T>(stored); }
                catch (Exception)
                {
                    Console.WriteLine($"[MelonLoader] [WARNING] {Identifier}.{identifier} = {stored.SerializedValue} isn't a {typeof(T).Name}; using the default");
                }
            }
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Here this is a plain property, so setting it raises no value-changed event as
        /// MelonLoader's entries do.
        /// </summary>
        public T Value { get; set; }
        internal override TomlValue ToToml() => TomletMain.ValueFrom(Value);
    }
}
