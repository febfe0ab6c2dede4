namespace UpdateNET.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("UpdateNET.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string CancelInform
        {
            get { return ResourceManager.GetString("CancelInform", resourceCulture); }
        }

        internal static string Caption
        {
            get { return ResourceManager.GetString("Caption", resourceCulture); }
        }

        internal static string InvalidSrcFileFormat
        {
            get { return ResourceManager.GetString("InvalidSrcFileFormat", resourceCulture); }
        }

        internal static string NotFoundUpdateFile
        {
            get { return ResourceManager.GetString("NotFoundUpdateFile", resourceCulture); }
        }

        internal static string SelectDataFolderInformFormat
        {
            get { return ResourceManager.GetString("SelectDataFolderInformFormat", resourceCulture); }
        }

        internal static string SelectExeFolderInformFormat
        {
            get { return ResourceManager.GetString("SelectExeFolderInformFormat", resourceCulture); }
        }

        internal static string UpdateCancel
        {
            get { return ResourceManager.GetString("UpdateCancel", resourceCulture); }
        }

        internal static string UpdateEnd
        {
            get { return ResourceManager.GetString("UpdateEnd", resourceCulture); }
        }

        internal static string UpdateFailure
        {
            get { return ResourceManager.GetString("UpdateFailure", resourceCulture); }
        }

        internal static string UpdateFileInfoFormat
        {
            get { return ResourceManager.GetString("UpdateFileInfoFormat", resourceCulture); }
        }

        internal static string UpdateInformFormat
        {
            get { return ResourceManager.GetString("UpdateInformFormat", resourceCulture); }
        }

        internal static string UpdateSuccess
        {
            get { return ResourceManager.GetString("UpdateSuccess", resourceCulture); }
        }
    }
}
