/*
 * Picks a hierarchical mesh parser from the file extension, compared without regard to case, and
 * initialises it with the path, projection, feature classificator and first node id before
 * returning it.
 */
using System;
using System.IO;
using UIBase;

namespace ThreeDML.Acute
{
	public static class MeshHelper 
    {
        /// <summary>
        /// Returns null for extensions other than .xml and .elmerio, or for no extension. Callers must
        /// check for null.
        /// </summary>
        public static IHirarchialMeshParser GenerateMeshParser(string path, Projection projection = null, IXplBuilderFeatureClassificator featureClassificator = null, long startNodeId = 0)
		{
		    string extension = Path.GetExtension(path);
            // Lowercasing lets ".XML" or ".Elmerio" match the cases below; a path without an
            // extension skips this and matches no case.
            if (!String.IsNullOrEmpty(extension) && !String.IsNullOrWhiteSpace(extension))
            {
                extension = extension.ToLowerInvariant();
            }

			IHirarchialMeshParser parser = null;
		    switch (extension)
		    {
                case ".xml":
					parser = new AcuteParser ();
                    break;
                case ".elmerio":
                    parser = new _ELMERIOParser ();
                    break;
		    }

            // Init runs only on a parser that was created, so an unknown extension returns null
            // with nothing initialised.
            if (parser != null)
			    parser.Init(path, projection, featureClassificator, startNodeId);

			return parser;
        }
    }
}
