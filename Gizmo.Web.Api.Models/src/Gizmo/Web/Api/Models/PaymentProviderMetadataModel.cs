using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// What the server knows of a payment or SMS provider: its type, display name, guid and
/// options type.
/// </summary>
[MessagePackObject(true)]
public class PaymentProviderMetadataModel
{
    public PaymentProviderMetadataModel(string typeName, string name, Guid guid)
    {
        TypeName = typeName;
        Name = name;
        Guid = guid;
    }

    public string TypeName { get; set; }

    public string Name { get; set; }

    public Guid Guid { get; set; }

    public string Description { get; set; }

    public string OptionsType { get; set; }
}
