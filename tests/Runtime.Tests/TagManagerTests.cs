/*
 * Checks two TagManager behaviours: disposing a subscription stops its callbacks while updates
 * still store values, and updating an unregistered tag returns false.
 */
using Runtime.Modules.TagsEngine;
using Xunit;

namespace Runtime.Tests
{
    public class TagManagerTests
    {
        [Fact]
        public void DisposedSubscription_GetsNoMoreCalls()
        {
            var tags = new TagManager();
            tags.AddTag("Speed", "40001", "Int16");
            int calls = 0;
            var subscription = tags.Subscribe("Speed", (name, value, quality) => calls++);

            tags.UpdateTagValue("Speed", (short)1, TagQuality.GOOD);
            // Disposing between the two updates is what separates them: only the first update may
            // count.
            subscription.Dispose();
            tags.UpdateTagValue("Speed", (short)2, TagQuality.GOOD);

            Assert.Equal(1, calls);
            // The second update still stores its value even though no subscriber hears it.
            Assert.Equal((short)2, tags.GetTag("Speed").Value);
        }

        [Fact]
        public void UpdateOfUnknownTag_ReturnsFalse()
        {
            Assert.False(new TagManager().UpdateTagValue("Missing", 1, TagQuality.GOOD));
        }
    }
}
