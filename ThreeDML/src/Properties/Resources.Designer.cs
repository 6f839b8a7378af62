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
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("ThreeDML.Properties.Resources", typeof(Resources).Assembly);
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
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static byte[] _1_dds {
            get {
                object obj = ResourceManager.GetObject("_1_dds", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] _1_sdk {
            get {
                object obj = ResourceManager.GetObject("_1_sdk", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] _2_dds {
            get {
                object obj = ResourceManager.GetObject("_2_dds", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static string billboard_front_back_texture_base64 {
            get {
                return ResourceManager.GetString("billboard_front_back_texture_base64", resourceCulture);
            }
        }
        
        public static string billboard_front_back_texture_base64_xpl3 {
            get {
                return ResourceManager.GetString("billboard_front_back_texture_base64_xpl3", resourceCulture);
            }
        }
    }
}
