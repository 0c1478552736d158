/*
 * Tests the object model builder: GetOrAdd stores one entity per key and entity type and reports
 * whether it added one, storage keys let link entities be deduplicated, and relations resolve to
 * entities by index or through a getter.
 */
using Oblera.Format.ObjectModel;
using Xunit;

namespace Oblera.Format.Tests;

public class ObjectModelTests
{
    [Fact]
    public void GetOrAddAddsOncePerKeyAndEntityType()
    {
        var b = new ObjectModelBuilder();
        var created = 0;

        // The factory runs only when the key is new for that type; the second call returns the
        // stored document A without running its factory, so created stays 1.
        var first = b.GetOrAdd("urn:doc", _ => { created++; return new BimDocument { Name = "A" }; });
        var again = b.GetOrAdd("urn:doc", _ => { created++; return new BimDocument { Name = "B" }; });
        // The same key under another entity type is a separate entry, so this adds.
        var element = b.GetOrAdd("urn:doc", _ => new Element { Name = "holder" });
        var (other, otherAdded) = b.GetOrAdd("urn:other", _ => new BimDocument());

        Assert.True(first.Added);
        Assert.False(again.Added);
        Assert.Same(first.Entity, again.Entity);
        Assert.Equal(1, created);
        Assert.True(element.Added);
        // Indices count per entity type: the first document and the first element both get 0, and
        // the second document gets 1.
        Assert.Equal((0, 0, 1), (first.Entity.Index, element.Entity.Index, other.Index));
        Assert.True(otherAdded);

        Assert.True(b.TryGet<BimDocument>("urn:doc", out var found));
        Assert.Same(first.Entity, found);
        Assert.False(b.TryGet<Workset>("urn:doc", out _));
        Assert.Equal(-1, b.IndexOf<Element>("urn:none"));
        Assert.Null(b.GetOrDefault<Building>("urn:doc"));

        // Value keys compare by value, a null result adds nothing.
        Assert.True(b.GetOrAdd((12L, "urn:doc"), _ => new ParameterDescriptor()).Added);
        Assert.False(b.GetOrAdd((12L, "urn:doc"), _ => new ParameterDescriptor()).Added);
        // A factory that returns null gives an empty result with a null entity, whose
        // IndexOrDefault is -1, and the key stays free for the next call.
        var empty = b.GetOrAdd("urn:null", _ => (Category)null);
        Assert.True(empty.IsEmpty);
        Assert.Equal(-1, empty.Entity.IndexOrDefault());
        Assert.True(b.GetOrAdd("urn:null", _ => new Category()).Added);
    }

    [Fact]
    public void StorageKeysFollowValuesAndLinks()
    {
        // Builds a link entity whose storage key comes from its element and view indices.
        ElementInView Link(int element, int view) => new() { _Element = { Index = element }, _View = { Index = view } };

        Assert.Equal(Link(1, 2).GetStorageKey(), Link(1, 2).GetStorageKey());
        // Swapped indices, or the same indices on another link type, give a different key.
        Assert.NotEqual(Link(1, 2).GetStorageKey(), Link(2, 1).GetStorageKey());
        Assert.NotEqual(Link(1, 2).GetStorageKey(), new AssetInView { _Asset = { Index = 1 }, _View = { Index = 2 } }.GetStorageKey());
        Assert.Equal(DisplayUnit.Empty.GetStorageKey(), DisplayUnit.Empty.GetStorageKey());

        var b = new ObjectModelBuilder();
        // A storage key works as a GetOrAdd key, so an equal link is found rather than added
        // again.
        var stored = b.GetOrAdd(Link(1, 2).GetStorageKey(), _ => Link(1, 2)).Entity;
        Assert.Same(stored, b.GetOrAdd(Link(1, 2).GetStorageKey(), _ => Link(1, 2)).Entity);
    }

    [Fact]
    public void RelationValueResolvesThroughGetterOrIndex()
    {
        var b = new ObjectModelBuilder();
        var element = b.Add(new Element { Name = "room element" });
        // Once stored in the builder, the room resolves its element index to the element.
        var room = b.Add(new Room { _Element = { Index = element.Index } });
        Assert.Same(element, room._Element.Value);

        // A room that was never added has nothing to look its index up in, so Value stays null
        // until a Getter is set.
        var unstored = new Room();
        Assert.Null(unstored._Element.Value);
        unstored._Element.Getter = element.GetterOrDefault();
        Assert.Same(element, unstored._Element.Value);
        Assert.Null(((Element)null).GetterOrDefault());

        // An index with no entity behind it gives a null Value, while GetEntityByIndex throws.
        room._Element.Index = 5;
        Assert.Null(room._Element.Value);
        Assert.Throws<ArgumentOutOfRangeException>(() => b.GetEntityByIndex<Element>(5));
    }
}
