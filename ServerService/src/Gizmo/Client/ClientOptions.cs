using MessagePack;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gizmo.Client
{
    /// <summary>
    /// The client program's options (options/skin/[group id/]options.json), handed to the client as read,
    /// with the sections the server sets from its own configuration (only these go to the client).
    /// </summary>
    [MessagePackObject(true)]
    public class ClientOptions
    {
        public ClientReservationOptions Reservations { get; set; } = new ClientReservationOptions();

        public ClientInterfaceOptions ClientInterface { get; set; } = new ClientInterfaceOptions();

        public ClientShopOptions Shop { get; set; } = new ClientShopOptions();

        [JsonExtensionData]
        [IgnoreMember]
        public Dictionary<string, JsonElement> Values { get; set; } = new Dictionary<string, JsonElement>();

        /// <summary>
        /// Puts back a missing section and times below zero.
        /// </summary>
        public void ResetInvalidToDefault()
        {
            Reservations ??= new ClientReservationOptions();
            ClientInterface ??= new ClientInterfaceOptions();
            Shop ??= new ClientShopOptions();

            if (Reservations.LoginBlockTime < 0)
                Reservations.LoginBlockTime = 0;
            if (Reservations.LoginUnblockTime < 0)
                Reservations.LoginUnblockTime = 0;
            if (string.IsNullOrWhiteSpace(ClientInterface.PreferedLanguage))
                ClientInterface.PreferedLanguage = "en-us";
        }
    }

    [MessagePackObject(true)]
    public class ClientReservationOptions
    {
        public bool EnableLoginBlock { get; set; }

        public bool EnableLoginUnblock { get; set; }

        public int LoginBlockTime { get; set; }

        public int LoginUnblockTime { get; set; }
    }

    [MessagePackObject(true)]
    public class ClientInterfaceOptions
    {
        public string PreferedLanguage { get; set; } = "en-us";
    }

    [MessagePackObject(true)]
    public class ClientShopOptions
    {
        public bool Disabled { get; set; }
    }
}
