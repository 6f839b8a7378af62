namespace ThreeDML.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан программой StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings {  
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("ThreeDML.Properties.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AcuteXmlParser_BuildFail {
            get {
                return ResourceManager.GetString("AcuteXmlParser_BuildFail", resourceCulture);
            }
        }

        internal static string AcuteXmlParser_ModelModeNotSupported {
            get {
                return ResourceManager.GetString("AcuteXmlParser_ModelModeNotSupported", resourceCulture);
            }
        }

        internal static string AsyncMultiThreadedMeshProducer_ConvertNull {
            get {
                return ResourceManager.GetString("AsyncMultiThreadedMeshProducer_ConvertNull", resourceCulture);
            }
        }

        internal static string AuteParser_InvalidFileFormat {
            get {
                return ResourceManager.GetString("AuteParser_InvalidFileFormat", resourceCulture);
            }
        }

        internal static string BuildProgressAggregator_BuildingIndexTree {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_BuildingIndexTree", resourceCulture);
            }
        }

        internal static string BuildProgressAggregator_ClassificationLayerProcessing {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_ClassificationLayerProcessing", resourceCulture);
            }
        }
        
        internal static string BuildProgressAggregator_MeshLayerAdjusting {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_MeshLayerAdjusting", resourceCulture);
            }
        }

        internal static string BuildProgressAggregator_MeshLayerProcessing {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_MeshLayerProcessing", resourceCulture);
            }
        }
        
        internal static string BuildProgressAggregator_MiniTreeProcessing {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_MiniTreeProcessing", resourceCulture);
            }
        }
        
        internal static string BuildProgressAggregator_ModelsLayerMerging {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_ModelsLayerMerging", resourceCulture);
            }
        }
        
        internal static string BuildProgressAggregator_ModelsLayerMergingEstimate {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_ModelsLayerMergingEstimate", resourceCulture);
            }
        }
        
        internal static string BuildProgressAggregator_ModelsLayerProcessing {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_ModelsLayerProcessing", resourceCulture);
            }
        }
        
        internal static string BuildProgressAggregator_PreapareIndexBuild {
            get {
                return ResourceManager.GetString("BuildProgressAggregator_PreapareIndexBuild", resourceCulture);
            }
        }
        
        internal static string Cache3DML_CopyFromCacheRetry {
            get {
                return ResourceManager.GetString("Cache3DML_CopyFromCacheRetry", resourceCulture);
            }
        }
        
        internal static string Cache3DML_CopyFromCacheTry1Error1 {
            get {
                return ResourceManager.GetString("Cache3DML_CopyFromCacheTry1Error1", resourceCulture);
            }
        }
        
        internal static string Cache3DML_CopyFromCacheTry1Error2 {
            get {
                return ResourceManager.GetString("Cache3DML_CopyFromCacheTry1Error2", resourceCulture);
            }
        }

        internal static string Cache3DML_CopyFromCacheTry2Error {
            get {
                return ResourceManager.GetString("Cache3DML_CopyFromCacheTry2Error", resourceCulture);
            }
        }
        
        internal static string Cache3DML_CopyToTempOnResumeError {
            get {
                return ResourceManager.GetString("Cache3DML_CopyToTempOnResumeError", resourceCulture);
            }
        }
        
        internal static string Cache3DML_DeleteCacheOnFinishedError {
            get {
                return ResourceManager.GetString("Cache3DML_DeleteCacheOnFinishedError", resourceCulture);
            }
        }
        
        internal static string Copy3DML_CopyMeshTable {
            get {
                return ResourceManager.GetString("Copy3DML_CopyMeshTable", resourceCulture);
            }
        }
        
        internal static string Copy3DML_CopyMiniTreeTable {
            get {
                return ResourceManager.GetString("Copy3DML_CopyMiniTreeTable", resourceCulture);
            }
        }
        
        internal static string Copy3DML_FeatureLayer {
            get {
                return ResourceManager.GetString("Copy3DML_FeatureLayer", resourceCulture);
            }
        }

        internal static string Create3DML_InvalidCheckSum {
            get {
                return ResourceManager.GetString("Create3DML_InvalidCheckSum", resourceCulture);
            }
        }
        
        internal static string Create3DML_InvalidPreviewParameters {
            get {
                return ResourceManager.GetString("Create3DML_InvalidPreviewParameters", resourceCulture);
            }
        }

        internal static string Create3DML_InvalidResolutionValues {
            get {
                return ResourceManager.GetString("Create3DML_InvalidResolutionValues", resourceCulture);
            }
        }
        
        internal static string Create3DML_UnclassifiedLayer {
            get {
                return ResourceManager.GetString("Create3DML_UnclassifiedLayer", resourceCulture);
            }
        }
        
        internal static string DbAdapter_NotValid {
            get {
                return ResourceManager.GetString("DbAdapter_NotValid", resourceCulture);
            }
        }
        
        internal static string DbAdapter_VersionNotSupported {
            get {
                return ResourceManager.GetString("DbAdapter_VersionNotSupported", resourceCulture);
            }
        }

        internal static string DirectoryNotFound {
            get {
                return ResourceManager.GetString("DirectoryNotFound", resourceCulture);
            }
        }
        
        internal static string Extract3DML_CopyMeshData {
            get {
                return ResourceManager.GetString("Extract3DML_CopyMeshData", resourceCulture);
            }
        }
        
        internal static string Extract3DML_FeatureLayer {
            get {
                return ResourceManager.GetString("Extract3DML_FeatureLayer", resourceCulture);
            }
        }
        
        internal static string Extract3DML_RebuildIndex {
            get {
                return ResourceManager.GetString("Extract3DML_RebuildIndex", resourceCulture);
            }
        }

        internal static string FailedToReadIndexId {
            get {
                return ResourceManager.GetString("FailedToReadIndexId", resourceCulture);
            }
        }
        
        internal static string FeatureDBWriter_UploadError {
            get {
                return ResourceManager.GetString("FeatureDBWriter_UploadError", resourceCulture);
            }
        }
        
        internal static string FeatureLayerTypeNotSupported {
            get {
                return ResourceManager.GetString("FeatureLayerTypeNotSupported", resourceCulture);
            }
        }

        internal static string FeatureParser_2x2_not_supported {
            get {
                return ResourceManager.GetString("FeatureParser_2x2_not_supported", resourceCulture);
            }
        }

        internal static string FeatureParser_AttributeTypeNotSupported
        {
            get {
                return ResourceManager.GetString("FeatureParser_AttributeTypeNotSupported", resourceCulture);
            }
        }
        
        internal static string FeatureParser_CanNotOpenFile {
            get {
                return ResourceManager.GetString("FeatureParser_CanNotOpenFile", resourceCulture);
            }
        }
        
        internal static string FileNotFound {
            get {
                return ResourceManager.GetString("FileNotFound", resourceCulture);
            }
        }
        
        internal static string IDS_WARNING_OPTIMUS_CHANGED {
            get {
                return ResourceManager.GetString("IDS_WARNING_OPTIMUS_CHANGED", resourceCulture);
            }
        }
        
        internal static string IDS_WARNING_OPTIMUS_MANUAL {
            get {
                return ResourceManager.GetString("IDS_WARNING_OPTIMUS_MANUAL", resourceCulture);
            }
        }
        
        internal static string IndexTreeBlobBuilder_DetachedNodes {
            get {
                return ResourceManager.GetString("IndexTreeBlobBuilder_DetachedNodes", resourceCulture);
            }
        }
        
        internal static string IndexTreeBlobBuilder_FailedToFindRoot {
            get {
                return ResourceManager.GetString("IndexTreeBlobBuilder_FailedToFindRoot", resourceCulture);
            }
        }
        
        internal static string InitializeEngine_Error {
            get {
                return ResourceManager.GetString("InitializeEngine_Error", resourceCulture);
            }
        }

        internal static string InvalidProject {
            get {
                return ResourceManager.GetString("InvalidProject", resourceCulture);
            }
        }

        internal static string InvalidXplFileName {
            get {
                return ResourceManager.GetString("InvalidXplFileName", resourceCulture);
            }
        }
        
        internal static string LicenseError {
            get {
                return ResourceManager.GetString("LicenseError", resourceCulture);
            }
        }
        
        internal static string ModelsParser_ErrorEvaluatingExpression
        {
            get {
                return ResourceManager.GetString("ModelsParser_ErrorEvaluatingExpression", resourceCulture);
            }
        }
        
        internal static string MsSQL_UnsupportedVersion {
            get {
                return ResourceManager.GetString("MsSQL_UnsupportedVersion", resourceCulture);
            }
        }
        
        internal static string OneProjectInSQLite {
            get {
                return ResourceManager.GetString("OneProjectInSQLite", resourceCulture);
            }
        }

        internal static string OracleClientNotFound {
            get {
                return ResourceManager.GetString("OracleClientNotFound", resourceCulture);
            }
        }

        internal static string Osgb2Collada_ContextName {
            get {
                return ResourceManager.GetString("Osgb2Collada_ContextName", resourceCulture);
            }
        }
        
        internal static string Osgb2Collada_ConvertProcessName {
            get {
                return ResourceManager.GetString("Osgb2Collada_ConvertProcessName", resourceCulture);
            }
        }

        internal static string Osgb2Collada_FailImporting {
            get {
                return ResourceManager.GetString("Osgb2Collada_FailImporting", resourceCulture);
            }
        }

        internal static string QuadTree_NothingToMerge {
            get {
                return ResourceManager.GetString("QuadTree_NothingToMerge", resourceCulture);
            }
        }
        
        internal static string QuadTreeBuilder_FilterIndexes {
            get {
                return ResourceManager.GetString("QuadTreeBuilder_FilterIndexes", resourceCulture);
            }
        }
        
        internal static string QuadTreeBuilder_MergeFailed {
            get {
                return ResourceManager.GetString("QuadTreeBuilder_MergeFailed", resourceCulture);
            }
        }
        
        internal static string QuadTreeBuilder_ZeroResolution {
            get {
                return ResourceManager.GetString("QuadTreeBuilder_ZeroResolution", resourceCulture);
            }
        }

        internal static string SFSDb_FailedToExtractMeshData {
            get {
                return ResourceManager.GetString("SFSDb_FailedToExtractMeshData", resourceCulture);
            }
        }
        
        internal static string SFSDb_InvalidConnectionString {
            get {
                return ResourceManager.GetString("SFSDb_InvalidConnectionString", resourceCulture);
            }
        }
        
        internal static string SFSDb_SectionCountInvalid {
            get {
                return ResourceManager.GetString("SFSDb_SectionCountInvalid", resourceCulture);
            }
        }

        internal static string UploadMeshTo3DML_TileRes0Error {
            get {
                return ResourceManager.GetString("UploadMeshTo3DML_TileRes0Error", resourceCulture);
            }
        }
        
        internal static string XplBuilder_BufferIsNull {
            get {
                return ResourceManager.GetString("XplBuilder_BufferIsNull", resourceCulture);
            }
        }
        
        internal static string XplBuilder_Error {
            get {
                return ResourceManager.GetString("XplBuilder_Error", resourceCulture);
            }
        }
        
        internal static string XplBuilder_ResolutionError {
            get {
                return ResourceManager.GetString("XplBuilder_ResolutionError", resourceCulture);
            }
        }
        
        internal static string XplBuilderException {
            get {
                return ResourceManager.GetString("XplBuilderException", resourceCulture);
            }
        }
        
        internal static string XplBuilderPreview_FileNotFound {
            get {
                return ResourceManager.GetString("XplBuilderPreview_FileNotFound", resourceCulture);
            }
        }
        
        internal static string XplMerger_BufferIsNull {
            get {
                return ResourceManager.GetString("XplMerger_BufferIsNull", resourceCulture);
            }
        }
        
        internal static string XplMerger_Error {
            get {
                return ResourceManager.GetString("XplMerger_Error", resourceCulture);
            }
        }
    }
}
