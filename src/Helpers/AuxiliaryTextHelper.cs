using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Zennenex.CommonUI.Graph;

namespace Zennenex.Services.Helpers
{
    /// <summary>
    /// Fills the macros of an auxiliary text ({Name} or {Name:format}, see
    /// <see cref="AuxiliaryContentMacro"/>). The board's own values are given to GetContentText;
    /// the others come from the actions registered for their names.
    /// </summary>
    public static class AuxiliaryTextHelper
    {
        private static readonly ConcurrentDictionary<string, Func<string, string>> Macros = new ConcurrentDictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Regex MacroPattern = new Regex(@"\{(?<name>\w+)(:(?<format>[^}]*))?\}");

        /// <summary>Registers (or replaces) the action that gives a macro's text from its format.</summary>
        public static void RegisteMacroAction(string name, Func<string, string> action)
        {
            Macros[name] = action;
        }

        /// <summary>The content with its macros filled; an unknown macro is left as written.</summary>
        public static string GetContentText(string content, double scaleX, double scaleY, int count, string worker, string table, int boardIndex)
        {
            if (string.IsNullOrEmpty(content))
                return content;
            return MacroPattern.Replace(content, m =>
            {
                var format = m.Groups["format"].Success ? m.Groups["format"].Value : null;
                if (Enum.TryParse(m.Groups["name"].Value, true, out AuxiliaryContentMacro macro))
                {
                    switch (macro)
                    {
                        case AuxiliaryContentMacro.ScaleX:
                            return scaleX.ToString(format ?? "F6", CultureInfo.InvariantCulture);
                        case AuxiliaryContentMacro.ScaleY:
                            return scaleY.ToString(format ?? "F6", CultureInfo.InvariantCulture);
                        case AuxiliaryContentMacro.Count:
                            return count.ToString(format, CultureInfo.InvariantCulture);
                        case AuxiliaryContentMacro.Worker:
                            return worker ?? string.Empty;
                        case AuxiliaryContentMacro.Table:
                            return table;
                        case AuxiliaryContentMacro.BoardIndex:
                            return boardIndex.ToString(format, CultureInfo.InvariantCulture);
                    }
                }
                return Macros.TryGetValue(m.Groups["name"].Value, out var action) ? action(format) : m.Value;
            });
        }
    }
}
