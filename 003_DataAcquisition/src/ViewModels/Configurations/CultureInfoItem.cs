/*
 * Holds a display name and a code, both fixed at construction and read-only afterwards.
 */
using System.Windows;

namespace DataAcquisition.ViewModels.Configurations
{
    public class CultureInfoItem
    {
        public string DisplayName { get; }
        public string Code { get; }

        public CultureInfoItem(string name, string code)
        {
            DisplayName = name;
            Code = code;
        }

        /// <summary>
        /// Controls that render an item as plain text call ToString, so they show DisplayName
        /// rather than Code.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
