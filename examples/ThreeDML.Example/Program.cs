// Builds a 3DML store from the LOD-tree export in data/, the way a caller runs Create3DML.
using System;
using System.IO;
using ThreeDML;
using UIBase;

var source = Path.Combine(AppContext.BaseDirectory, "data", "LODTreeExport.xml");
var target = Path.Combine(args.Length > 0 ? args[0] : Path.GetTempPath(), "example.elmerio");

var create = new Create3DML
{
    TargetFile = target,
    ProjectName = "example",
    Projection = Create3DML.GetMeshProjection(source) ?? new Projection(32633),
};
create.MeshLayerSources.Add(new DataSourceMesh(source, "example mesh", null));
Console.WriteLine($"Building {target} from {source} ({create.Projection.GetDescription()})");

try
{
    var project = create.Execute();
    Console.WriteLine($"Built project {project.Name}: resolutions {project.BestResolution}..{project.WorstResolution}");
    return 0;
}
catch (ThreeDML.Licensing.Licensing.LicenseException e)
{
    Console.WriteLine("Refused: " + e.Message);
    return 2;
}
