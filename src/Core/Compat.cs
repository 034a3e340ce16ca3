namespace BrasaVo.Core
{
    /// <summary>
    /// Game calls the plugins make through one place.
    /// </summary>
    public static class Compat
    {
        /// <summary>
        /// Claims the ZDO for this machine's session, and says whether this machine now owns it.
        /// </summary>
        public static bool TakeOwnership(ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.instance.m_sessionID);
            return zdo.IsOwner();
        }
    }
}
