using System;
using System.Collections.Generic;
using System.Linq;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Configuration;
using TransformLib;

public class TransformationTests
{
    /// <summary>
    /// It has a private constructor and a readonly field. The round trip restores fields, and the
    /// [NonSerialized] one comes back null.
    /// </summary>
    [Serializable]
    private sealed class RemoteItem
    {
        private readonly int id;
        [NonSerialized] private object dispatcher;
        private object state;
        private List<RemoteItem> children = new List<RemoteItem>();

        private RemoteItem(int id, object state) { this.id = id; this.state = state; dispatcher = new object(); }

        public static RemoteItem Create(int id, object state) => new RemoteItem(id, state);
        public int Id => id;
        public object Dispatcher => dispatcher;
        public object State => state;
        public List<RemoteItem> Children => children;
    }

    [Fact]
    public void SerializableTypesRoundTripByTheirFields()
    {
        // State holds a boxed enum here and a string in the child, so object-typed fields must
        // keep their runtime types.
        var item = RemoteItem.Create(7, HostState.Locked);
        item.Children.Add(RemoteItem.Create(8, "child"));

        // An exception in the same array comes back as its own type with its message.
        var reply = Transformation.DeSerialize<object[]>(Transformation.Serialize(new object[] { item, new InvalidOperationException("failed") }));
        var copy = (RemoteItem)reply[0];

        Assert.Equal(7, copy.Id);
        Assert.Null(copy.Dispatcher);
        Assert.Equal(HostState.Locked, copy.State);
        Assert.Equal("child", Assert.Single(copy.Children).State);
        Assert.Equal("failed", Assert.IsType<InvalidOperationException>(reply[1]).Message);
    }

    /// <summary>
    /// Plain classes with no contract attributes, covering a base-class member, a nullable date, a
    /// flags enum, a decimal, a nested reference and a list.
    /// </summary>
    public class EntityBase { public int Id { get; set; } }
    public class Group : EntityBase { public string Name { get; set; } public Group Parent { get; set; } }
    public class Member : EntityBase
    {
        public string Name { get; set; }
        public DateTime? Birth { get; set; }
        public HostState State { get; set; }
        public decimal Balance { get; set; }
        public Group Group { get; set; }
        public List<Group> History { get; set; } = new List<Group>();
    }

    [Fact]
    public void ProtoRepliesCarryClassesWithoutContracts()
    {
        var members = new[] { new Member { Id = 3, Name = "a", State = HostState.Locked | HostState.Online, Balance = 1.5m, Group = new Group { Id = 9, Name = "g" }, History = { new Group { Id = 1 } } } };

        // Select hands over a lazy sequence rather than a list, and it is read back as a List.
        var copy = Transformation.ProtoDeSerialize<List<Member>>(Transformation.ProtoSerialize(members.Select(member => member)));

        var member = Assert.Single(copy);
        Assert.Equal((3, "a", HostState.Locked | HostState.Online, 1.5m, (DateTime?)null), (member.Id, member.Name, member.State, member.Balance, member.Birth));
        Assert.Equal((9, "g"), (member.Group.Id, member.Group.Name));
        Assert.Equal(1, Assert.Single(member.History).Id);
    }

    [Fact]
    public void LicenseSignatureMustMatchThePublicKey()
    {
        // A fresh key pair is made on each run. ToXmlString(false) exports the public part only.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var data = new byte[] { 1, 2, 3 };
        var signature = rsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        var publicKey = rsa.ToXmlString(false);

        Assert.True(TransformLib.Encryption.RsaEncryption.VerifyV2(data, signature, publicKey));
        // Changing one byte of the data must fail verification.
        data[0] = 9;
        Assert.False(TransformLib.Encryption.RsaEncryption.VerifyV2(data, signature, publicKey));
    }

    [Fact]
    public void DiscoveryConnectionSettingsRoundTrip()
    {
        var settings = new ConnectionSettings { IpAddress = "127.0.0.1", ServerPort = 44966, Hostname = "server" };

        var copy = Transformation.DeSerialize<ConnectionSettings>(Transformation.Serialize(settings));

        Assert.Equal("127.0.0.1", copy.IpAddress);
        Assert.Equal(44966, copy.ServerPort);
        Assert.Equal("server", copy.Hostname);
    }
}
