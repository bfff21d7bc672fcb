// log4net reads its configuration from CynoTo.exe.config and watches it for changes.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
