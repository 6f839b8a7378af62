namespace ThreeDML.Licensing
{
    using System;

    public static class Licensing
    {
        /// <summary>
        /// Raised when the licence does not cover the product a build needs.
        /// </summary>
        public class LicenseException : Exception
        {
            public enum ProductType
            {
                Terra3D,
                CesiumJs3DML,
            }

            public ProductType Product { get; private set; }

            public LicenseException(ProductType product)
                : base("No valid licence for " + product + ".")
            {
                Product = product;
            }
        }
    }
}
