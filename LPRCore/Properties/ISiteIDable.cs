using System;

namespace LPRCore.Properties
{
    /// <summary>
    /// An object that is filed under a site and a domain.
    /// </summary>
    public interface ISiteIDable
    {
        /// <summary>
        /// The site this object belongs to.
        /// </summary>
        Guid SiteId { get; set; }

        /// <summary>
        /// True once a site is set.
        /// </summary>
        bool SiteIdSpecified { get; }

        /// <summary>
        /// The domain this object belongs to; -1 means none.
        /// </summary>
        int DomainId { get; set; }

        /// <summary>
        /// True once a domain is set.
        /// </summary>
        bool DomainIdSpecified { get; }
    }
}
