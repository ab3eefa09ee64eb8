using System;

namespace NetBox.Console6.SupportComponents.Common.Helper
{
    public static class RunPathHelper
    {
        /// <summary>
        /// The folder the program runs from.
        /// </summary>
        public static string RunDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}
