/*
 * Holds the display fields that describe one autosave slot.
 */
namespace LiveryStudio
{
    public sealed class AutosaveInfo
    {
        public string Slot, Title, Craft, Preset, Time;
    }
}
