namespace MELDENEX
{
    /// <summary>One row of <see cref="CharacterLibrary.Catalog"/>: a body the bundle may carry.</summary>
    public class CharacterEntry
    {
        public PaleSex Sex;
        public CharacterKind Kind;    // Pale unless set
        public string Folder;
        public string Model;
        public float ValueGain;
    }
}
