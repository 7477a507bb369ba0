/*
 * Exercises LibraryCollection. Items added to a child move up its Parent chain, with ItemAdded and
 * ItemRemoved raised at each level. Levels with CheckUniqueItem reject a second item whose
 * UniqueTag is already present. FindItem keeps a cursor that later AddItem calls insert after.
 * ClearServerItems drops one server's items without per-item removal events. The Item helper
 * builds containers whose tag defaults to their id, optionally tied to a server by device name.
 */
namespace DMCStack.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using DMCStack.Common;
    using DMCStack.MediaServer;
    using DMCStack.MediaServerAggregation;
    using Xunit;

    [Collection("DMCStack")]
    public class LibraryCollectionTests
    {
        [Fact]
        public void AddsAndRemovesAlongTheParentChainWithEventsAtEachLevel()
        {
            var grandParent = new LibraryCollection();
            var parent = new LibraryCollection { Parent = grandParent };
            var child = new LibraryCollection { Parent = parent };
            var added = new List<LibraryCollection>();
            var removed = new List<LibraryCollection>();
            foreach (var level in new[] { child, parent, grandParent })
            {
                level.ItemAdded += (s, e) => added.Add((LibraryCollection)s);
                level.ItemRemoved += (s, e) => removed.Add((LibraryCollection)s);
            }
            var item = Item("a");

            child.AddItem(item);

            // Events fire at the child first and then at each ancestor in turn, and every level
            // ends up holding the same instance.
            Assert.Equal(new[] { child, parent, grandParent }, added);
            Assert.All(new[] { child, parent, grandParent }, c => Assert.Same(item, c.Items.Single()));

            child.RemoveItem(item);

            Assert.Equal(new[] { child, parent, grandParent }, removed);
            Assert.All(new[] { child, parent, grandParent }, c => Assert.Empty(c.Items));
        }

        [Fact]
        public void AUniqueLevelDropsASecondItemWithTheSameTag()
        {
            var unique = new LibraryCollection { CheckUniqueItem = true };
            var child = new LibraryCollection { Parent = unique };

            child.AddItem(Item("a", "tag"));
            // b shares a's tag, so the non-unique child keeps both while its unique parent keeps
            // only the first.
            child.AddItem(Item("b", "tag"));
            // AddCollection on the unique level is filtered the same way: c collides with a's tag,
            // while d is new and is kept.
            unique.AddCollection(new LibraryCollection { Items = { Item("c", "tag"), Item("d", "other") } });

            Assert.Equal(new[] { "a", "b" }, child.Items.Select(i => i.Id));
            Assert.Equal(new[] { "a", "d" }, unique.Items.Select(i => i.Id));
        }

        [Fact]
        public void FindItemWrapsFromItsCursorAndAddsInsertAfterIt()
        {
            var collection = new LibraryCollection();
            foreach (var id in new[] { "a", "b", "c", "d" })
                collection.AddItem(Item(id));

            // Each successful lookup moves the cursor; the failed lookup for missing leaves it on
            // b, so x is inserted right after b rather than appended.
            Assert.Equal("a", collection.FindItem("a").Id);
            Assert.Equal("b", collection.FindItem("b").Id);
            Assert.Null(collection.FindItem("missing"));
            collection.AddItem(Item("x"));

            Assert.Equal(new[] { "a", "b", "x", "c", "d" }, collection.Items.Select(i => i.Id));
            // UpdateItem returns true and sets LibraryPath when the id is found, and false when it
            // is not.
            Assert.True(collection.UpdateItem("d", "\\Music", false));
            Assert.Equal("\\Music", collection.FindItem("d").LibraryPath);
            Assert.False(collection.UpdateItem("missing", "\\Music", true));
        }

        [Fact]
        public void ClearServerItemsKeepsOtherServersAndServerlessItems()
        {
            var collection = new LibraryCollection();
            int cleared = 0, removed = 0;
            collection.ServerItemCleared += (s, e) => cleared++;
            collection.ItemRemoved += (s, e) => removed++;
            collection.AddItem(Item("a", server: "uuid:one"));
            collection.AddItem(Item("b", server: "uuid:two"));
            collection.AddItem(Item("c"));
            collection.AddItem(Item("d", server: "uuid:one"));
            // Puts the cursor on d, which is about to be cleared; e is still expected to end up
            // last afterwards.
            collection.FindItem("d");

            collection.ClearServerItems("uuid:one");
            collection.AddItem(Item("e"));

            Assert.Equal(new[] { "b", "c", "e" }, collection.Items.Select(i => i.Id));
            // One ServerItemCleared covers the whole batch, and no ItemRemoved is raised for the
            // cleared items.
            Assert.Equal(1, cleared);
            Assert.Equal(0, removed);
        }

        private static LibraryContainer Item(string id, string tag = null, string server = null)
        {
            // Falling back to the id keeps untagged items distinct for the uniqueness checks.
            var item = new LibraryContainer { Id = id, UniqueTag = tag ?? id };
            if (server != null)
                item.Server = new Server { UniqueDeviceName = server };
            return item;
        }
    }
}
