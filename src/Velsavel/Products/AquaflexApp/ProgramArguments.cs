using System;
using System.Collections.Generic;
using System.Linq;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// The program's start options: each argument is a name (a flag, e.g. debug) or name=value (e.g. lang=fr),
    /// with any leading '-' or '/' dropped; names are letters and digits, matched without regard to case.
    /// An argument of another form is ignored.
    /// </summary>
    public static class ProgramArguments
    {
        public static Dictionary<string, string> ProcessArgs(string[] args)
        {
            // Names are matched without regard to case, so "Lang=fr" and "lang=fr" set the same
            // option.
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (args == null)
                return options;

            foreach (var arg in args)
            {
                if (string.IsNullOrWhiteSpace(arg))
                    continue;

                // "--lang=fr" and "/lang=fr" both give name "lang", value "fr"; "lang =fr" gives
                // name "lang " with a space, which fails the check below.
                var text = arg.Trim().TrimStart('-', '/');
                var split = text.IndexOf('=');
                var name = split < 0 ? text : text.Substring(0, split);
                var value = split < 0 ? "" : text.Substring(split + 1).Trim();

                // "name=" with nothing after it is ignored, so an empty value always means a flag.
                if (name.Length == 0 || !name.All(char.IsLetterOrDigit) || (split >= 0 && value.Length == 0))
                {
                    Debug.Warning("ProgramArguments: ignored argument {0}", arg);
                    continue;
                }

                // A later argument with the same name replaces the earlier one.
                options[name] = value;
            }

            return options;
        }
    }
}
