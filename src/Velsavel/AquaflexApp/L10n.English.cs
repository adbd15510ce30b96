using System.Collections.Generic;

namespace Velsavel.Products.AquaflexApp
{
    public static partial class L10n
    {
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
        };
    }
}
