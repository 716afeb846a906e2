/*
 * Supplies the base service class with three things: the short name, a relay host configuration,
 * and the Windows service name. The host's namespace and key are read from the application's
 * config file. Main hands one instance to the service runtime.
 */
namespace MSAD
{
    using System.Configuration;
    using System.ServiceProcess;
    using CloudConnectorBase.Abstract;
    using CloudConnectorBase.Model;
    using CloudConnectorBase.Service;

    /// <summary>
    /// The Windows service CmaMsadServ: hosts ApiMessageService on the relay, with its settings in
    /// msad_settings.json and msad_appkey.json.
    /// </summary>
    public class MsadService : MiledexServiceBase
    {
        protected override string ShortName { get; set; } = "msad";

        /// <summary>
        /// Built when the instance is constructed; an appSettings key that is absent gives null
        /// here rather than an error.
        /// </summary>
        protected override ServiceBusHostConfig Config { get; set; } = new ServiceBusHostConfig
        {
            ServiceType = typeof(ApiMessageService),
            ServiceInterface = typeof(IApiMessageService),
            ServiceNamespace = ConfigurationManager.AppSettings["ServiceNamespace"],
            SasKey = ConfigurationManager.AppSettings["SasKey"]
        };

        public MsadService()
        {
            ServiceName = "CmaMsadServ";
        }

        public static void Main()
        {
            ServiceBase.Run(new MsadService());
        }
    }
}
