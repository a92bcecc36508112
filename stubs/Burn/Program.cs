// Stand-in for the Burn bundle executable: starts the bootstrapper application with the
// process arguments, as Burn does on Windows (WixInstallBA.exe [arguments]).
return WixInstallBA.WixInstallBA.Main(args);
