/*
 * Keeps an in-memory map from physical channel name to alias entry, with keys compared ignoring
 * case. The constructor fills the map from a file. Setters change only memory until Save is
 * called. Save writes a fixed JSON-shaped layout line by line, and Load reads it back with a
 * line-based scanner, not a JSON parser, so Load relies on each brace and field sitting on its own
 * line as Save writes them. Both Save and Load catch and log every exception instead of throwing.
 * TaskChannelItem is a separate bindable row type that holds a channel's physical name, virtual
 * name and alias.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DataAcquisition.Helpers;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// Bindable row; the Alias setter also raises HasAlias so bound views re-read the derived flag.
    /// </summary>
    public class TaskChannelItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _alias;
        private string _virtualName;
        public string PhysicalChannel { get; set; }
        public string VirtualName { get => _virtualName; set { _virtualName = value; OnPropertyChanged(nameof(VirtualName)); } }
        public string Alias { get => _alias; set { _alias = value; OnPropertyChanged(nameof(Alias)); OnPropertyChanged(nameof(HasAlias)); } }
        /// <summary>
        /// True only when the alias is non-blank and differs, ignoring case, from both the physical
        /// and the virtual name; e.g. Alias "dev1/ai0" with PhysicalChannel "Dev1/ai0" gives false.
        /// </summary>
        public bool HasAlias => !string.IsNullOrWhiteSpace(Alias) && !Alias.Equals(PhysicalChannel, StringComparison.OrdinalIgnoreCase) && !Alias.Equals(VirtualName, StringComparison.OrdinalIgnoreCase);
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name)); }
    }


    public class ChannelAliasPersistenceService
    {
        private readonly string _filePath;
        /// <summary>
        /// Not readonly because Load replaces the whole instance, again with the case-insensitive
        /// comparer.
        /// </summary>
        private Dictionary<string, ChannelAliasEntry> _aliases;

        public ChannelAliasPersistenceService(string filePath)
        {
            _filePath = filePath;
            _aliases = new Dictionary<string, ChannelAliasEntry>(StringComparer.OrdinalIgnoreCase);
            // Loading runs at construction; a missing file leaves the map empty.
            Load();
        }

        // ========================================================
        // Вибрати алиас за фізичним каналом
        // ========================================================
        public ChannelAliasEntry GetAlias(string physicalChannel)
        {
            // Returns null when the channel has no entry; a null key makes Dictionary throw.
            if (_aliases.TryGetValue(physicalChannel, out var entry))
                return entry;
            return null;
        }

        // ========================================================
        // Вибрати відображувану назву (алиас або фізичний канал)
        // ========================================================
        public string GetDisplayName(string physicalChannel)
        {
            // Falls back to the physical name when there is no entry or its alias is blank or
            // whitespace.
            if (_aliases.TryGetValue(physicalChannel, out var entry) &&
                !string.IsNullOrWhiteSpace(entry.Alias))
                return entry.Alias;
            return physicalChannel;
        }

        // ========================================================
        // Установити алиас
        // ========================================================
        public void SetAlias(string physicalChannel, string alias, string description = "", string unit = "")
        {
            // Replaces any existing entry whole, so an omitted description or unit becomes ""
            // rather than keeping the old value.
            _aliases[physicalChannel] = new ChannelAliasEntry
            {
                PhysicalChannel = physicalChannel,
                Alias = alias,
                Description = description,
                Unit = unit
            };
        }

        // ========================================================
        // Видалити алиас
        // ========================================================
        public void Remove(string physicalChannel)
        {
            // Removing a channel with no entry does nothing.
            _aliases.Remove(physicalChannel);
        }

        // ========================================================
        // Очистити всі алиаси
        // ========================================================
        public void ClearAll()
        {
            _aliases.Clear();
        }

        // ========================================================
        // Отримати усі алиаси
        // ========================================================
        public Dictionary<string, ChannelAliasEntry> GetAll()
        {
            // Only the entries are copied, so the copy uses the default case-sensitive comparer,
            // and its entry objects are the ones the map holds.
            return new Dictionary<string, ChannelAliasEntry>(_aliases);
        }

        // ========================================================
        // Зберегти у файл (вручну, без System.Text.Json)
        // ========================================================
        public void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");

                int idx = 0;
                foreach (var kvp in _aliases)
                {
                    // Every entry but the last gets a trailing comma; with 3 entries, idx 0 and 1
                    // get one and idx 2 does not.
                    string comma = idx < _aliases.Count - 1 ? "," : "";
                    // Doubled braces in the interpolated string emit one literal brace.
                    sb.AppendLine($"  \"{Escape(kvp.Key)}\": {{");
                    sb.AppendLine($"    \"PhysicalChannel\": \"{Escape(kvp.Value.PhysicalChannel)}\",");
                    sb.AppendLine($"    \"Alias\": \"{Escape(kvp.Value.Alias)}\",");
                    // Null Description and Unit are written as empty strings.
                    sb.AppendLine($"    \"Description\": \"{Escape(kvp.Value.Description ?? "")}\",");
                    sb.AppendLine($"    \"Unit\": \"{Escape(kvp.Value.Unit ?? "")}\"");
                    sb.AppendLine($"  }}{comma}");
                    idx++;
                }

                sb.AppendLine("}");

                // GetDirectoryName yields an empty string for a bare file name, so no folder is
                // created then.
                string dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllText(_filePath, sb.ToString(), Encoding.UTF8);

                DebugHelper.Log(DebugLevel.Info, "ChannelAlias",
                    $"✅ Saved {_aliases.Count} alias(es) to {_filePath}");
            }
            catch (Exception ex)
            {
                // The caller gets no sign of failure beyond the log.
                DebugHelper.LogException("ChannelAlias", ex, "Save error");
            }
        }

        // ========================================================
        // Завантажити з файлу (вручну, без System.Text.Json)
        // ========================================================
        public void Load()
        {
            // Reset before the existence check, so reloading after the file is deleted clears old
            // entries.
            _aliases = new Dictionary<string, ChannelAliasEntry>(StringComparer.OrdinalIgnoreCase);

            if (!File.Exists(_filePath)) return;

            try
            {
                string[] lines = File.ReadAllLines(_filePath, Encoding.UTF8);

                // Дуже простий парсер: шукаємо пари ключ-значення
                string currentKey = null;
                string currentPhysical = "";
                string currentAlias = "";
                string currentDesc = "";
                string currentUnit = "";
                // Tracks whether the scanner is between an entry's opening line and its closing
                // brace.
                bool inEntry = false;

                foreach (var rawLine in lines)
                {
                    // Dropping the trailing comma makes "}," and "}" lines look alike.
                    string line = rawLine.Trim().TrimEnd(',');

                    // Рядок виду:  "Назва": {
                    if (line.Contains("\":") && line.EndsWith("{") && !inEntry)
                    {
                        // Витягуємо ключ — все до останньої двокрапки
                        string keyPart = line.Substring(0, line.LastIndexOf(':'));
                        // Text before the last colon is unquoted, e.g. "Dev1/ai0": { gives
                        // Dev1/ai0.
                        currentKey = ExtractQuotedValue(keyPart);
                        inEntry = true;
                        // Fields are reset per entry, so a field absent from the file loads as "".
                        currentPhysical = currentAlias = currentDesc = currentUnit = "";
                        continue;
                    }

                    // Рядок закриття об'єкта:  }  або  },
                    if (inEntry && line.Contains("}"))
                    {
                        inEntry = false;
                        // The entry is stored under the outer key, not its PhysicalChannel field;
                        // a blank key is dropped, and a repeated key overwrites the earlier entry.
                        if (!string.IsNullOrEmpty(currentKey))
                        {
                            _aliases[currentKey] = new ChannelAliasEntry
                            {
                                PhysicalChannel = currentPhysical,
                                Alias = currentAlias,
                                Description = currentDesc,
                                Unit = currentUnit
                            };
                        }
                        continue;
                    }

                    // Lines outside an entry, such as the outer braces, are skipped; within one,
                    // the field names are tested in a fixed order and the first match wins.
                    if (!inEntry) continue;

                    // Рядок поля: "PhysicalChannel": "Dev6/ai0",
                    if (line.Contains("\"PhysicalChannel\""))
                        currentPhysical = ExtractJsonFieldValue(line);
                    else if (line.Contains("\"Alias\""))
                        currentAlias = ExtractJsonFieldValue(line);
                    else if (line.Contains("\"Description\""))
                        currentDesc = ExtractJsonFieldValue(line);
                    else if (line.Contains("\"Unit\""))
                        currentUnit = ExtractJsonFieldValue(line);
                }

                DebugHelper.Log(DebugLevel.Info, "ChannelAlias",
                    $"✅ Loaded {_aliases.Count} alias(es) from {_filePath}");
            }
            catch (Exception ex)
            {
                // An exception mid-file leaves the entries parsed so far in the map.
                DebugHelper.LogException("ChannelAlias", ex, "Load error");
            }
        }

        // ========================================================
        // Helpers: парсинг для простого JSON формату
        // ========================================================
        private string ExtractJsonFieldValue(string line)
        {
            // Рядок: "Alias": "Ch1",
            int colon = line.IndexOf(':');
            // A line with no colon yields "".
            if (colon < 0) return "";
            // Text after the first colon is taken, so colons inside the value survive; e.g.
            // "PhysicalChannel": "Dev6/ai0" gives Dev6/ai0.
            return ExtractQuotedValue(line.Substring(colon + 1));
        }

        private string ExtractQuotedValue(string raw)
        {
            // The quotes are stripped and Escape's two escapes are undone; input without
            // surrounding quotes comes back trimmed but otherwise unchanged.
            raw = raw.Trim().TrimEnd(',');
            if (raw.StartsWith("\"") && raw.EndsWith("\""))
                return raw.Substring(1, raw.Length - 2)
                          .Replace("\\\"", "\"")
                          .Replace("\\\\", "\\");
            return raw; // fallback — без лапок
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again; a"b becomes a\"b.
        /// </summary>
        private string Escape(string s) =>
            (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
