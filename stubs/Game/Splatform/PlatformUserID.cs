// Stand-in for Splatform.PlatformUserID: a player's id on the platform the game runs on; default is no one.
namespace Splatform
{
    public struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        public PlatformUserID(string platform, string userId)
        {
            m_platform = platform;
            m_userID = userId;
        }

        public string m_platform;

        public string m_userID;

        public bool IsValid => !string.IsNullOrEmpty(m_userID);

        public bool Equals(PlatformUserID other) => (m_platform ?? "") == (other.m_platform ?? "") && (m_userID ?? "") == (other.m_userID ?? "");

        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);

        public override int GetHashCode() => (m_platform ?? "").GetHashCode() ^ (m_userID ?? "").GetHashCode();

        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);

        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);

        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
    }
}
