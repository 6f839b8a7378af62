/*
 * Holds how long a cached entry lives; Default gives ten minutes with sliding expiration and
 * builds a new instance on each read.
 */
namespace ThreeDML.Db.SFS
{
    using System;

    class CachePolicy
    {
        public TimeSpan Expiration { get; set; }
        public bool SlidingExpiration { get; set; }

        public static CachePolicy Default
        {
            get
            {
                return new CachePolicy
                {
                    Expiration = TimeSpan.FromMinutes(10),
                    SlidingExpiration = true
                };
            }
        }
    }
}
