/*
 * Chooses a parser by file extension, ignoring case: shapefile, SQLite and GeoPackage files go to
 * OGRParser, FBX and IFC to FbxParser, and anything else throws NotSupportedException. Reproject
 * wraps a parser so features are reprojected as they are enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UIBase;

namespace ThreeDML.FeatureLayer {
	public static class FeatureLayerParser {
		public static IFeatureLayerParser Create(string path, Projection projection = null, params object[] additionalParams) {
			IFeatureLayerParser parser = null;
			switch(Path.GetExtension(path).ToLowerInvariant()) {
				case ".shp":
				case ".sqlite":
				case ".gpkg":
					OGRParser ogrParser = new OGRParser(path, projection);
					if(additionalParams.Length > 0 && additionalParams[0] is double) {
						ogrParser.Buffer = (double)additionalParams[0];
					}
					parser = ogrParser;
					break;
				case ".fbx":
				case ".ifc":
					// A leading string is the palette path and a following double the buffer; a
					// leading double alone is the buffer, so ("p.xml", 2.0) and (2.0) both set
					// Buffer to 2.
					string palettePath = null;
					if (additionalParams.Length > 0 && additionalParams[0] is string)
					{
                        palettePath = additionalParams[0] as string;
                    }
                    FbxParser fbxParser = new FbxParser(path, projection, palettePath);
					if(additionalParams.Length > 0) {
						if(additionalParams[0] is string && additionalParams.Length > 1 && additionalParams[1] is double)
						{ 
							fbxParser.Buffer = (double)additionalParams[1];
						}
						else if (additionalParams[0] is double)
						{
                            fbxParser.Buffer = (double)additionalParams[0];
                        }
					}
					parser = fbxParser;
					break;
			}
			if(parser == null) {
				throw new NotSupportedException(Properties.Strings.FeatureLayerTypeNotSupported);
			}
			return parser;
		}

		/// <summary>
		/// Lazy: the ProjectionService exists from the first MoveNext until enumeration ends or the
		/// enumerator is disposed, and each feature is changed in place before being yielded.
		/// </summary>
		public static IEnumerable<Feature> Reproject(IFeatureLayerParser parser, Projection projection) {
			using(ProjectionService projectionService = new ProjectionService()) {
				foreach(Feature feature in parser) {
					projectionService.Reproject(feature, projection);
					yield return feature;
				}
			}
		}
	}
}
