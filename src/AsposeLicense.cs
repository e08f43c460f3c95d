using System;
using System.IO;

namespace Lib
{
    /// <summary>
    /// The licence text that SetupBackend hands to the document libraries.
    /// </summary>
    public static class AsposeLicense
    {
        /// <summary>
        /// The text of the licence file shipped beside the program, or an empty string when there is
        /// none.
        /// </summary>
        public static string Get()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Aspose.lic");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}
