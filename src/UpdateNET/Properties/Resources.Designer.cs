namespace UpdateNET.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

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

        internal static string CancelInform
        {
            get { return ResourceManager.GetString("CancelInform"); }
        }

        internal static string Caption
        {
            get { return ResourceManager.GetString("Caption"); }
        }

        internal static string InvalidSrcFileFormat
        {
            get { return ResourceManager.GetString("InvalidSrcFileFormat"); }
        }

        internal static string NotFoundUpdateFile
        {
            get { return ResourceManager.GetString("NotFoundUpdateFile"); }
        }

        internal static string SelectDataFolderInformFormat
        {
            get { return ResourceManager.GetString("SelectDataFolderInformFormat"); }
        }

        internal static string SelectExeFolderInformFormat
        {
            get { return ResourceManager.GetString("SelectExeFolderInformFormat"); }
        }

        internal static string UpdateCancel
        {
            get { return ResourceManager.GetString("UpdateCancel"); }
        }

        internal static string UpdateEnd
        {
            get { return ResourceManager.GetString("UpdateEnd"); }
        }

        internal static string UpdateFailure
        {
            get { return ResourceManager.GetString("UpdateFailure"); }
        }

        internal static string UpdateFileInfoFormat
        {
            get { return ResourceManager.GetString("UpdateFileInfoFormat"); }
        }

        internal static string UpdateInformFormat
        {
            get { return ResourceManager.GetString("UpdateInformFormat"); }
        }

        internal static string UpdateSuccess
        {
            get { return ResourceManager.GetString("UpdateSuccess"); }
        }
    }
}
