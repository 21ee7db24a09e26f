/*
 * Playing cards are encoded as an int id in which the suit occupies multiples of 0x10 and the
 * value occupies the low four bits. Card converts between id and suit/value, prints symbols, and
 * maps a fixed table of code strings to cards. Deck is a 52-card list copied from a static
 * template, and Shoe repeats one Deck's cards a configurable number of times. Both draw random
 * positions from a cryptographic generator using rejection sampling. Draw copies the chosen id
 * into a new Card and removes the entry from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using Cytanor.Com.Tcp;

namespace Cytanor.Com.Casino
{
    public class Card
    {
        /// <summary>
        /// State is stored beside id; setting id and Reset leave it unchanged.
        /// </summary>
        public enum State
        {
            Front = 0x00,
            Back = 0x01,
            Active = 0x02,
        }

        /// <summary>
        /// Suits are multiples of 0x10, so adding a value from 1 to 13 never collides; for example,
        /// Hearts plus King gives 0x3d.
        /// </summary>
        public enum Suit
        {
            Clubs = 0x00,
            Diamonds = 0x10,
            Spades = 0x20,
            Hearts = 0x30,
            None = 0x40,
        }

        static Dictionary<Suit, string> m_suitCode;
        static Dictionary<byte, string> m_valCode;

        /// <summary>
        /// Maps a code string to a template card; GetCardFromCode hands out copies, never these
        /// instances.
        /// </summary>
        static Dictionary<string, Card> m_cardMap;

        public State state { set; get; }

        public Suit suit { set; get; }

        public byte val { set; get; }

        public int id
        {
            // For example, Spades (0x20) plus J (0x0b) gives id 0x2b, which is 43.
            get { return (int)suit + val; }
            set 
            {
                // The inverse mapping: 0x2b gives val 11 and suit 0x20. A remainder that is not a
                // defined Suit, such as 0x50, is cast without a check.
                val = (byte)(value % 16);
                suit = (Suit)(value - val);
            }
        }

        public bool isEmpty
        {
            // Id 0 means Clubs with value 0, which is what the Card() defaults produce.
            get { return id == 0; }
        }

        public Card(Suit in_suit, byte in_val)

        {
            this.suit = in_suit;
            this.val = in_val;
            this.state = State.Front;
        }

        public Card(int in_id = 0x00, State in_state = State.Front)
        {
            this.id = in_id;
            this.state = in_state;
        }

        public void Reset()
        {
            this.id = 0;
        }

        public override string ToString()
        {
            if (!isEmpty)
            {
                // m_valCode has keys 1 to 13 only, so a non-empty card with value 0, such as id
                // 0x10, throws KeyNotFoundException. Suit.None prints only the value.
                return m_suitCode[suit] + m_valCode[val];
            }
            return "Empty Card";
        }

        public static Card GetCardFromCode(string code)
        {
            // An unknown code yields an empty card (id 0). A null code makes ContainsKey throw
            // ArgumentNullException.
            if (m_cardMap.ContainsKey(code))
            {
                return new Card(m_cardMap[code].id, State.Front);
            }
            else
            {
                return new Card();
            }
        }

        static Card()
        {
            m_suitCode = new Dictionary<Suit, string>();
            m_suitCode.Add(Suit.Diamonds, "♦");
            m_suitCode.Add(Suit.Clubs, "♣");
            m_suitCode.Add(Suit.Hearts, "♥");
            m_suitCode.Add(Suit.Spades, "♠");
            m_suitCode.Add(Suit.None, "");

            m_valCode = new Dictionary<byte, string>();
            m_valCode.Add(0x01, "A");
            m_valCode.Add(0x02, "2");
            m_valCode.Add(0x03, "3");
            m_valCode.Add(0x04, "4");
            m_valCode.Add(0x05, "5");
            m_valCode.Add(0x06, "6");
            m_valCode.Add(0x07, "7");
            m_valCode.Add(0x08, "8");
            m_valCode.Add(0x09, "9");
            m_valCode.Add(0x0a, "10");
            m_valCode.Add(0x0b, "J");
            m_valCode.Add(0x0c, "Q");
            m_valCode.Add(0x0d, "K");

            m_cardMap = new Dictionary<string, Card>();

            // Each of the 52 suit/value pairs gets exactly one code string.
            m_cardMap.Add("6901028193498", new Card(Suit.Diamonds, 0x01));
            m_cardMap.Add("6901028131162", new Card(Suit.Diamonds, 0x02));
            m_cardMap.Add("6901028314169", new Card(Suit.Diamonds, 0x03));
            m_cardMap.Add("6901028161145", new Card(Suit.Diamonds, 0x04));
            m_cardMap.Add("6901028012447", new Card(Suit.Diamonds, 0x05));
            m_cardMap.Add("6901028015417", new Card(Suit.Diamonds, 0x06));
            m_cardMap.Add("6901028013307", new Card(Suit.Diamonds, 0x07));
            m_cardMap.Add("6901028191029", new Card(Suit.Diamonds, 0x08));
            m_cardMap.Add("6901028055086", new Card(Suit.Diamonds, 0x09));
            m_cardMap.Add("6901028315098", new Card(Suit.Diamonds, 0x0a));
            m_cardMap.Add("6901028014199", new Card(Suit.Diamonds, 0x0b));
            m_cardMap.Add("6901028317122", new Card(Suit.Diamonds, 0x0c));
            m_cardMap.Add("6901028149358", new Card(Suit.Diamonds, 0x0d));

            m_cardMap.Add("6901028055048", new Card(Suit.Clubs, 0x01));
            m_cardMap.Add("6901028037952", new Card(Suit.Clubs, 0x02));
            m_cardMap.Add("6901028941587", new Card(Suit.Clubs, 0x03));
            m_cardMap.Add("6901028314145", new Card(Suit.Clubs, 0x04));
            m_cardMap.Add("6901028014229", new Card(Suit.Clubs, 0x05));
            m_cardMap.Add("6901028055178", new Card(Suit.Clubs, 0x06));
            m_cardMap.Add("6901028310611", new Card(Suit.Clubs, 0x07));
            m_cardMap.Add("6901028012492", new Card(Suit.Clubs, 0x08));
            m_cardMap.Add("6901028015530", new Card(Suit.Clubs, 0x09));
            m_cardMap.Add("6901028314442", new Card(Suit.Clubs, 0x0a));
            m_cardMap.Add("6901028045605", new Card(Suit.Clubs, 0x0b));
            m_cardMap.Add("6901028055093", new Card(Suit.Clubs, 0x0c));
            m_cardMap.Add("6901028037921", new Card(Suit.Clubs, 0x0d));

            m_cardMap.Add("6901028024143", new Card(Suit.Hearts, 0x01));
            m_cardMap.Add("6901028047357", new Card(Suit.Hearts, 0x02));
            m_cardMap.Add("6901028126724", new Card(Suit.Hearts, 0x03));
            m_cardMap.Add("6901028014960", new Card(Suit.Hearts, 0x04));
            m_cardMap.Add("6901028015561", new Card(Suit.Hearts, 0x05));
            m_cardMap.Add("6901028037273", new Card(Suit.Hearts, 0x06));
            m_cardMap.Add("6901028055130", new Card(Suit.Hearts, 0x07));
            m_cardMap.Add("6901028025577", new Card(Suit.Hearts, 0x08));
            m_cardMap.Add("6901028001489", new Card(Suit.Hearts, 0x09));
            m_cardMap.Add("6901028193856", new Card(Suit.Hearts, 0x0a));
            m_cardMap.Add("6901028314978", new Card(Suit.Hearts, 0x0b));
            m_cardMap.Add("6901028055017", new Card(Suit.Hearts, 0x0c));
            m_cardMap.Add("6901028046886", new Card(Suit.Hearts, 0x0d));

            m_cardMap.Add("6901028036955", new Card(Suit.Spades, 0x01));
            m_cardMap.Add("6901028075763", new Card(Suit.Spades, 0x02));
            m_cardMap.Add("6901028013604", new Card(Suit.Spades, 0x03));
            m_cardMap.Add("6901028193917", new Card(Suit.Spades, 0x04));
            m_cardMap.Add("6901028131100", new Card(Suit.Spades, 0x05));
            m_cardMap.Add("6901028132268", new Card(Suit.Spades, 0x06));
            m_cardMap.Add("6901028013383", new Card(Suit.Spades, 0x07));
            m_cardMap.Add("6901028316989", new Card(Suit.Spades, 0x08));
            m_cardMap.Add("6901028055161", new Card(Suit.Spades, 0x09));
            m_cardMap.Add("6901028045902", new Card(Suit.Spades, 0x0a));
            m_cardMap.Add("6901028337014", new Card(Suit.Spades, 0x0b));
            m_cardMap.Add("6901028075770", new Card(Suit.Spades, 0x0c));
            m_cardMap.Add("6901028013062", new Card(Suit.Spades, 0x0d));
        }
    }

    public class Deck : List<Card>
    {

        /// <summary>
        /// The template is built once by the static constructor: 52 cards in the order Clubs,
        /// Diamonds, Spades, Hearts, each from A to K.
        /// </summary>
        static List<Card> m_wholeDeck;

        static RNGCryptoServiceProvider m_ran;

        /// <summary>
        /// Rejection sampling removes modulo bias. For 52, uint.MaxValue % 52 is 47, so the limit
        /// is 4294967248, an exact multiple of 52, and every result 0 to 51 gets the same share of
        /// accepted values.
        /// </summary>
        private static int NextInt(int maxValue)
        {
            // Covers 0 and 1 without reading random bytes; with 0, the callers' indexing then
            // throws on an empty list.
            if (maxValue <= 1) return 0;
            byte[] buffer = new byte[4];
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxValue);
            uint value;
            do
            {
                m_ran.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % (uint)maxValue);
        }

        public Deck()
        {
            this.Reset();
        }

        public void Reset()
        {
            this.Clear();
            // Each Deck gets copies of the template's cards, so Shuffle, which swaps ids on the
            // cards, changes no other Deck or Shoe.
            this.AddRange(m_wholeDeck.Select(card => new Card(card.id)));
        }

        /// <summary>
        /// Performs numberOfTimes random transpositions; when a equals b, that round leaves the
        /// order unchanged.
        /// </summary>
        public void Shuffle(int numberOfTimes = 100)
        {
            for (int i = 0; i < numberOfTimes; i++)
            {
                int a = NextInt(this.Count);
                int b = NextInt(this.Count);

                // swap
                int temp = this.ToArray()[a].id;
                this.ToArray()[a].id = this.ToArray()[b].id;
                this.ToArray()[b].id = temp;
            }
        }

        public Card Draw()
        {
            // Any position is equally likely. On an empty Deck, NextInt returns 0 and the indexing
            // throws IndexOutOfRangeException.
            int a = NextInt(this.Count);
            Card c = new Card();
            c.id = this.ToArray()[a].id;
            this.RemoveAt(a);
            return c;
        }

        static Deck()
        {
            m_ran = new RNGCryptoServiceProvider();

            m_wholeDeck = new List<Card>();

            // i takes the values 0x00, 0x10, 0x20 and 0x30, so Suit.None (0x40) is excluded.
            for (int i = (int)Card.Suit.Clubs; i <= (int)Card.Suit.Hearts; i += 0x10)
            {
                for (byte val = 0x01; val <= 0x0d; val += 0x01)
                {
                    m_wholeDeck.Add(new Card((Card.Suit)i, val));
                }
            }
        }
    }

    /// <summary>
    /// A pair of sign and height. The one-argument constructor starts height at 1.
    /// </summary>
    public struct Col
    {
        public int sign;
        public int height;

        public Col(int in_sign)
        {
            this.sign = in_sign;
            this.height = 1;
        }

        public Col(int in_sign, int in_height)
        {
            this.sign = in_sign;
            this.height = in_height;
        }
    }

    public class Shoe : List<Card>
    {

        private int m_deckCount;

        public int deckCount
        {
            get
            {
                return m_deckCount;
            }

            set
            {
                // Any count below 1 throws. A valid count rebuilds the shoe through Reset,
                // discarding earlier draws and shuffles.
                if (value < 1)
                {
                    throw new Exception("deckCount cannot be smaller than 1.");
                }
                m_deckCount = value;
                Reset();
            }
        }

        /// <summary>
        /// Shoe keeps its own generator, and its NextInt matches Deck's.
        /// </summary>
        private static RNGCryptoServiceProvider m_ran;

        private static int NextInt(int maxValue)
        {
            if (maxValue <= 1) return 0;
            byte[] buffer = new byte[4];
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxValue);
            uint value;
            do
            {
                m_ran.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % (uint)maxValue);
        }

        public Shoe(int in_deckCount = 8)
        {
            // Assigning through the property validates the count and fills the shoe; the default
            // of 8 gives 416 entries.
            this.deckCount = in_deckCount;
        }


        public void Reset()
        {
            Clear();
            // The same 52 Card objects from this one Deck are added deckCount times, so each
            // object appears deckCount times.
            Deck deck = new Deck();
            for (int i = 0; i < deckCount; i++)
            {
                this.AddRange(deck);
            }
        }

        /// <summary>
        /// Builds a random permutation: step i picks uniformly among the count − i unused indices.
        /// For count 3 with picks 2, 0 and 0, indexes becomes [2, 0, 1], so the new order is
        /// tempCards[2], tempCards[0], tempCards[1].
        /// </summary>
        public void Shuffle()
        {
            int count = this.Count;
            List<Card> tempCards = new List<Card>(this);
            List<int> indexRange = new List<int>();
            indexRange.AddRange(Enumerable.Range(0, count));

            var indexes = new int[count];
            for (int i = 0; i < count; ++i)
            {
                int j = NextInt(count - i);
                indexes[i] = indexRange[j];
                indexRange.RemoveAt(j);
            }

            // Each iteration reads only the tempCards snapshot and writes only its own slot, so no
            // read sees a slot another iteration has already replaced.
            System.Threading.Tasks.Parallel.For(0, count, delegate(int i) {
                this[i] = tempCards[indexes[i]];
            } );
        }

        public Card Draw()
        {
            // This matches Deck.Draw: a new Card with the chosen id and state Front, with the
            // drawn entry removed from the Shoe.
            int a = NextInt(this.Count);
            Card c = new Card();
            c.id = this.ToArray()[a].id;
            this.RemoveAt(a);
            return c;
        }

        static Shoe()
        {
            m_ran = new RNGCryptoServiceProvider();
        }
    }
}
