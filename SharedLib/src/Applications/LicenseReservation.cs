namespace SharedLib
{
    using System;
    using System.Collections.Generic;
    using SharedLib.Dispatcher;

    /// <summary>
    /// A license key value; its text form is what operators see.
    /// </summary>
    public interface IApplicationLicenseKey
    {
    }

    /// <summary>
    /// A license key lent to a host for an executable.
    /// </summary>
    public interface IApplicationLicense
    {
        int ID { get; set; }
        Guid Guid { get; set; }
        string Comment { get; set; }
        IApplicationLicenseKey Key { get; set; }
        string LicenseProfileName { get; set; }
    }

    [Serializable]
    public class ApplicationLicense : IApplicationLicense
    {
        public int ID { get; set; }
        public Guid Guid { get; set; }
        public string Comment { get; set; }
        public IApplicationLicenseKey Key { get; set; }
        public string LicenseProfileName { get; set; }
    }

    /// <summary>
    /// License keys reserved for one run of an executable on a host, by license id.
    /// </summary>
    [Serializable]
    public class LicenseReservation
    {
        // The connection of the host holding the reservation; not sent with it.
        [NonSerialized]
        private IMessageDispatcher dispatcher;

        public LicenseReservation(int id, Dictionary<int, IApplicationLicense> licenses, IMessageDispatcher dispatcher)
        {
            Id = id;
            Licenses = licenses ?? throw new ArgumentNullException(nameof(licenses));
            this.dispatcher = dispatcher;
        }

        public int Id { get; }
        public Dictionary<int, IApplicationLicense> Licenses { get; }
        public string Application { get; set; }
        public string Executable { get; set; }
        public int HostId { get; set; }
    }
}
