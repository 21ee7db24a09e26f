/*
 * Checks the card types. A barcode or a code byte gives a card with suit, value and text, and a
 * default card prints as empty. A shuffled deck deals 52 different cards and a two-deck shoe deals
 * 104. A refused deckCount leaves the shoe unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Cytanor.Com.Casino;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class CasinoTests
    {
        [Fact]
        public void CardsFromBarcodesDecksAndShoes()
        {
            var ace = Card.GetCardFromCode("6901028193498");
            Assert.Equal((Card.Suit.Diamonds, (byte)1, "♦A"), (ace.suit, ace.val, ace.ToString()));
            Assert.Equal("♥Q", new Card(0x3c).ToString());
            Assert.True(Card.GetCardFromCode("0000000000000").isEmpty);
            Assert.Equal("Empty Card", new Card().ToString());

            var deck = new Deck();
            deck.Shuffle();
            var drawn = new List<string>();
            while (deck.Count > 0) drawn.Add(deck.Draw().ToString());
            Assert.Equal(52, drawn.Distinct().Count());

            var shoe = new Shoe(2);
            Assert.Equal(104, shoe.Count);
            shoe.Shuffle();
            var ids = new List<int>();
            while (shoe.Count > 0) ids.Add(shoe.Draw().id);
            // Every id appears exactly twice and 52 different ids appear, so the shoe holds two
            // full decks.
            Assert.All(ids.GroupBy(id => id), g => Assert.Equal(2, g.Count()));
            Assert.Equal(52, ids.Distinct().Count());

            Assert.Throws<System.Exception>(() => shoe.deckCount = 0);
            Assert.Equal(2, shoe.deckCount);
        }

        [Fact]
        public void ShufflingOneDeckLeavesAnotherAlone()
        {
            var a = new Deck();
            var b = new Deck();
            var dealt = new List<int>();
            // b is partly dealt before a is shuffled, yet its 52 ids must still be distinct across
            // both halves.
            for (int i = 0; i < 10; i++) dealt.Add(b.Draw().id);

            a.Shuffle(1000);
            while (b.Count > 0) dealt.Add(b.Draw().id);

            Assert.Equal(52, dealt.Distinct().Count());
        }
    }
}
