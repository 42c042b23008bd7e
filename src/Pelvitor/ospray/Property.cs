using Pelvitor.Plugin;

namespace pelvitor.ospray
{
    /// <summary>
    /// A renderer setting: its key, its label and, for a choice, the choice keys SetPropertyValue reads.
    /// </summary>
    public class Property : IProperty
    {
        public Property(string pKey, string pLabel, params string[] pChoices)
        {
            Key = pKey;
            Label = pLabel;
            Choices = pChoices;
        }

        public string Key { get; }
        public string Label { get; }
        public string[] Choices { get; }
    }
}
