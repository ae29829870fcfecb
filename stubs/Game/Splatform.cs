// Stand-in for the game's platform layer (Splatform): a platform user id.
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public PlatformUserID(string id) { m_userID = id; }
        public override string ToString() => m_userID ?? "";
    }
}
