// log4net reads its configuration from the log4net section of App.config.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
