/*
 * Wraps a shared caching base class as a cache named by kNameProvider with a size limit of
 * kLimitMegabytes, forwarding each call on the cache interface to the base. The public GetItem
 * always passes true for the base's remove flag, while an internal overload lets callers in this
 * assembly pass their own value.
 */
using System;

using FTM.Shared.GlobalCachingProvider;


namespace RecordLinkingFramework.Cache
{
    /// <summary>
    /// Weights caching provider class.
    /// </summary>
    public class WeightsCachingProvider : CachingProviderBase, ICachingProvider, IDisposable
    {
        #region Fields

        const long kLimitMegabytes = 50;
        /// <summary>
        /// Name handed to the base constructor along with the size limit.
        /// </summary>
        const string kNameProvider = "WeightsCaching";

        #endregion // Fields


        #region Constructor

        /// <summary>
        /// Constructs a new instance of the "WeightsCachingProvider" class.
        /// </summary>
        public WeightsCachingProvider()
            : base(kLimitMegabytes, kNameProvider)
        {
        }

        #endregion // Constructor


        #region Overridden Methods

        // interface: ICachingProvider.
        public void AddItem(string key, object value)
        {
            base.AddItem(key, value);
        }

        // interface: ICachingProvider.
        public object GetItem(string key)
        {
            // Passes true for remove, unlike callers of the internal overload, who may pass false.
            return base.GetItem(key, true);
        }

        internal object GetItem(string key, Boolean remove)
        {
            return base.GetItem(key, remove);
        }

        // interface: ICachingProvider.
        public bool Contains(string key)
        {
            return base.Contains(key);
        }

        // interface: ICachingProvider.
        public void Dispose()
        {
            base.Dispose();
        }

        // interface: ICachingProvider.
        public bool IsAlive
        {
            get { return base.IsAlive; }
        }

        // overridden: CachingProviderBase.
        public void RemoveItem(string key)
        {
            base.RemoveItem(key);
        }

        #endregion // Overridden Methods
    }
}
