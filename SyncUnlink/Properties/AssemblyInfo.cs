// log4net reads its configuration from SyncUnlink.exe.config on the first GetLogger call.
[assembly: log4net.Config.XmlConfigurator(Watch = false)]
