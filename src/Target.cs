namespace TrollPack
{
    // One choice of the menu's target list.
    internal class Target
    {
        public string Name;
        public bool Everyone, Self;
        public int Actor;

        /// <summary>
        /// Names the same target across rebuilds of the list. Actor numbers are positive, so
        /// Everyone and Self take -2 and -3; -1 stays free for "nothing chosen yet".
        /// </summary>
        public int Key { get { return Everyone ? -2 : Self ? -3 : Actor; } }
    }
}
