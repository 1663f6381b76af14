using MessagePack;
using ProtoBuf;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// One page of a list: the items and the cursors of the pages before and after it.
/// </summary>
[MessagePackObject(true)]
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PagedList<T>
{
    public PagedList()
    {
    }

    public PagedList(IEnumerable<T> data)
    {
        Data = data;
    }

    public IEnumerable<T> Data { get; set; }

    /// <summary>
    /// Same items as <see cref="Data"/>.
    /// </summary>
    [IgnoreMember]
    [ProtoIgnore]
    public IEnumerable<T> List
    {
        get => Data;
        set => Data = value;
    }

    public PaginationCursor PrevCursor { get; set; }

    public PaginationCursor NextCursor { get; set; }

    public int PageSize { get; set; }

    public string Query { get; set; }
}
