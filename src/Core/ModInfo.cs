namespace PeldeBex.Core
{
    // Who the mod is. Every name it registers in the game carries its id, so it never clashes with
    // a name another mod registers.
    public sealed class ModInfo
    {
        public string Id { get; }
        public string Name { get; }
        public string Version { get; }

        public ModInfo(string id, string name, string version)
        {
            Id = id;
            Name = name;
            Version = version;
        }

        // The game-wide name of one of this mod's RPCs.
        public string RpcName(string name)
        {
            return Id + "." + name;
        }

        // The Harmony id of one of this mod's patch groups.
        public string HarmonyId(string group)
        {
            return Id + "." + group;
        }
    }
}
