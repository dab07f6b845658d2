namespace Elravex.Common
{
    /// <summary>
    /// 指定的最小可用空间
    /// </summary>
    public enum AvailableMinSpaceType
    {
        /// <summary>
        /// 200MB
        /// </summary>
        SpaceType200M,
        /// <summary>
        /// 500MB
        /// </summary>
        SpaceType500M,
        /// <summary>
        /// 1GB
        /// </summary>
        SpaceType1G,
        /// <summary>
        /// 2GB
        /// </summary>
        SpaceType2G,

        Space_2M = SpaceType200M,
        Space_5M = SpaceType500M,
        Space_1G = SpaceType1G,
        Space_2G = SpaceType2G,
    }
}
