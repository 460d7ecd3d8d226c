using Xunit;

using LorvoNia.Keys;

namespace LorvoNia.Tests
{
    public class ECKeyTests
    {
        [Fact]
        public void PeersAgreeOnSameKeyAndOtherPeerGivesAnother()
        {
            ECKey alice = new ECKey();
            ECKey bob = new ECKey();
            ECKey carol = new ECKey();

            byte[] aliceKey = alice.GenerateKeyAgreement(bob.X, bob.Y);

            Assert.Equal(aliceKey, bob.GenerateKeyAgreement(alice.X, alice.Y));
            Assert.NotEqual(aliceKey, alice.GenerateKeyAgreement(carol.X, carol.Y));
        }
    }
}
