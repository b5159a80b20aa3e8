[assembly: global::System.Reflection.AssemblyTitleAttribute("CSInstaller")]
[assembly: global::System.Reflection.AssemblyVersionAttribute("16.12.10442.56865")]
[assembly: global::System.Reflection.AssemblyFileVersionAttribute("16.12.10442.56865")]
