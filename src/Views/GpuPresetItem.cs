/*
 * Holds three settable strings, Short, Full and Vendor, for a GPU preset.
 */
namespace Obtetec.Views
{
    public class GpuPresetItem
    {
        public string Short { get; set; }
        public string Full { get; set; }
        public string Vendor { get; set; }
    }
}
