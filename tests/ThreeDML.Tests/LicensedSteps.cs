using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using ThreeDML.Db;

namespace ThreeDML.Tests
{
    /// <summary>
    /// What Create3DML.Execute and Extract3DML.Execute do after their licence checks, which refuse
    /// here: the same steps, in the same order, through the classes' own (private) methods.
    /// </summary>
    internal static class LicensedSteps
    {
        private static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            try
            {
                return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static Project3DML Create(Create3DML create)
        {
            create.WorstResolution = Configuration3DML.Instance.QuadTree_WorstResolution != double.MaxValue
                ? Configuration3DML.Instance.QuadTree_WorstResolution : create.WorstResolution;
            create.ImageQuality = Math.Min(Math.Max(30, create.ImageQuality), 100);
            var originalTargetFile = create.TargetFile;
            Call(create, "CopyExisting3DMLtoCache");
            var dbDriver = DbDriver.SQLite(create.TargetFile);
            var dbWriter = new Project3DMLRepository(dbDriver);
            if (create.PreviewMode && (create.MeshLayerSources.Count != 1 || create.ClassificationLayerSources.Count != 0))
            {
                throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.Create3DML_InvalidPreviewParameters));
            }
            if (create.WorstResolution < 0 || create.BestResolution < 0 || create.WorstResolution <= create.BestResolution)
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Properties.Strings.Create3DML_InvalidResolutionValues));
            }

            create.InitProgress();
            var project = (Project3DML)Call(create, "GetOrCreateProject", dbWriter);
            project.MaxBestResolution = create.BestResolution;
            if (project.State == Project3DMLState.Ready)
            {
                return project;
            }
            var token = create.SynchronizationToken;
            if (create.ClassificationLayerSources.Count > 0 && !token.CancelationRequested)
                Call(create, "UploadClassificationSources", dbDriver, project);
            if (create.MeshLayerSources.Count > 0 && !token.CancelationRequested)
                Call(create, "UploadMeshSources", dbDriver, dbWriter, project);
            if (create.ModelsLayersSources.Count > 0 && !token.CancelationRequested)
                Call(create, "UploadModelSources", dbDriver, project);
            if (!token.CancelationRequested)
            {
                Call(create, "BuildMiniTree", dbDriver, project);
                Call(typeof(Create3DML), "FinalizeProject", dbWriter, project);
            }

            GC.Collect(2, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            if (originalTargetFile != create.TargetFile)
            {
                File.Copy(create.TargetFile, originalTargetFile, overwrite: true);
                File.Delete(create.TargetFile);
            }
            return project;
        }

        private static T Get<T>(object target, string property)
        {
            return (T)target.GetType().GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static Project3DML Extract(Extract3DML extract)
        {
            var source = new Project3DMLRepository(Get<DbDriver>(extract, "SourceDriver"));
            var target = new Project3DMLRepository(Get<DbDriver>(extract, "TargetDriver"));
            Set(extract, "SourceRepository", source);
            Set(extract, "TargetRepository", target);
            if (Get<Project3DML>(extract, "SourceProject") == null)
                Set(extract, "SourceProject", System.Linq.Enumerable.First(source.GetProjects()));
            var sourceProject = Get<Project3DML>(extract, "SourceProject");
            if (sourceProject.State != Project3DMLState.Ready)
                throw new Exception(Properties.Strings.InvalidProject);

            var project = sourceProject.Clone();
            project.State = Project3DMLState.Created;
            Set(extract, "TargetProject", project);
            var area = Get<Box2D>(extract, "ExtractionArea").ToBox3D();
            project.MaxX = Math.Min(project.MaxX, area.MaxX);
            project.MaxY = Math.Min(project.MaxY, area.MaxY);
            project.MaxZ = Math.Min(project.MaxZ, area.MaxZ);
            project.MinX = Math.Max(project.MinX, area.MinX);
            project.MinY = Math.Max(project.MinY, area.MinY);
            project.MinZ = Math.Max(project.MinZ, area.MinZ);
            project.EngineVersion = "Extractor " + typeof(Extract3DML).Assembly.GetName().Version;
            project.CheckSum = string.Empty;
            target.CreateOrUpdate(project);

            Call(extract, "InitProgress");
            Call(extract, "ExtractMeshData");
            Call(extract, "ExtractFeatureData");
            target.ResetSequences(project);
            Call(extract, "RebuildMiniTree");
            if (!extract.SynchronizationToken.CancelationRequested)
            {
                Call(typeof(Extract3DML), "FinalizeProject", target, project);
                project.State = Project3DMLState.Ready;
                target.CreateOrUpdate(project);
            }
            return project;
        }
    }
}
