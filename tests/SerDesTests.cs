/*
 * Tests SerDes dumps on small classes: AsString writes "[name]: value " lines, tabs in nested
 * objects and collection items, and covers properties unless AttributeType.Fields is given.
 */
using System.Collections.Generic;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class SerDesTests
    {
        public class Chip
        {
            public int value { get; set; }
            public int field;
        }

        public class Player
        {
            public string name { get; set; }
            public Chip best { get; set; }
            public int[] cards { get; set; }
            public List<Chip> chips { get; set; }
            public string nick;
            public Chip bestField;
        }

        [Fact]
        public void DumpsNestedPropertiesAndFieldsAndCopiesFields()
        {
            var p = new Player
            {
                name = "ann", best = new Chip { value = 100 }, cards = new[] { 3, 4 },
                chips = new List<Chip> { new Chip { value = 5 }, new Chip { value = 25 } },
                nick = "a", bestField = new Chip { field = 9 },
            };

            // List<Chip> items print their members straight under [chips], one tab deeper, with no
            // per-item header.
            Assert.Equal(
                "[name]: ann \n[best]: \n\t[value]: 100 \n[cards]: \n\t 3 \n\t 4 \n[chips]: \n\t[value]: 5 \n\t[value]: 25 \n",
                p.AsString());
            Assert.Equal("[nick]: a \n[bestField]: \n\t[field]: 9 \n", SerDes.AsString(p, SerDes.AttributeType.Fields));

            var copy = new Player();
            copy.CopyFieldsFrom(p);
            // name stays null since only fields are copied; Chip keeps reference equality, so
            // bestField is the same object, not a clone.
            Assert.Equal(("a", p.bestField, null), (copy.nick, copy.bestField, copy.name));

            Assert.Equal(new[] { typeof(Player), typeof(object) }, SerDes.HierarchyOf(typeof(Player)));
        }

        public class Node
        {
            public int? rank { get; set; }
            public Node parent { get; set; }
            public List<Node> children { get; set; }
            public List<string> tags { get; set; }
            public Node link;
        }

        [Fact]
        public void DumpsNullsNullablesIndexersAndBackReferences()
        {
            var root = new Node { rank = 1, tags = new List<string> { "ab" } };
            root.children = new List<Node> { new Node { parent = root } };
            // Nulls print an empty value, the child's parent pointing back to root prints only its
            // header, and the string in tags shows just its Length, not its indexer.
            Assert.Equal(
                "[rank]: 1 \n[parent]:  \n[children]: \n\t[rank]:  \n\t[parent]: \n\t[children]:  \n\t[tags]:  \n[tags]: \n\t[Length]: \n\t\t 2 \n",
                root.AsString());

            root.link = new Node { link = root };
            // The inner link back to root is likewise not expanded.
            Assert.Equal("[link]: \n\t[link]: \n", root.AsString(SerDes.AttributeType.Fields));
        }
    }
}
