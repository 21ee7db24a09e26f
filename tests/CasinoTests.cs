using System.Collections.Generic;
using System.Linq;
using Cytanor.Com.Casino;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class CasinoTests
    {
        [Fact]
        public void ShufflingOneDeckLeavesAnotherAlone()
        {
            var a = new Deck();
            var b = new Deck();
            var dealt = new List<int>();
            for (int i = 0; i < 10; i++) dealt.Add(b.Draw().id);

            a.Shuffle(1000);
            while (b.Count > 0) dealt.Add(b.Draw().id);

            Assert.Equal(52, dealt.Distinct().Count());
        }
    }
}
