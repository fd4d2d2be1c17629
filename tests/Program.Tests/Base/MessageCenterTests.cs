/*
 * Tests the process-wide MessageCenter.Instance, where handlers subscribe to a string key and
 * Publish delivers to that key's handlers only. Each test uses a fresh GUID key because the
 * instance is shared. Handlers leave through Unsubscribe with the same delegate or by disposing
 * the object Subscribe returns. A handler may also remove itself during delivery without breaking
 * the other handlers.
 */
using Base.MessageCenter;
using Xunit;

namespace Program.Tests.Base
{
    public class MessageCenterTests
    {
        private static string NewKey() => "Test_" + Guid.NewGuid().ToString("N");

        [Fact]
        public void PublishReachesSubscribersOfTheKeyUntilUnsubscribed()
        {
            var key = NewKey();
            // Records the sender with the args' Data and OldData for each delivery.
            var received = new List<(object sender, object data, object oldData)>();
            EventHandler<MessageEventArgs> handler = (s, e) => received.Add((s, e.Data, e.OldData));
            MessageCenter.Instance.Subscribe(key, handler);

            // The arguments are key, data and old data, so "sn-1" arrives as Data and true as
            // OldData.
            MessageCenter.Instance.Publish(this, new MessageEventArgs(key, "sn-1", true));
            MessageCenter.Instance.Publish(this, new MessageEventArgs(NewKey(), "other"));

            // One entry only: the publish on the fresh key in between reached no one.
            Assert.Equal(new[] { ((object)this, (object)"sn-1", (object)true) }, received);

            MessageCenter.Instance.Unsubscribe(key, handler);
            MessageCenter.Instance.Publish(this, new MessageEventArgs(key, "sn-2"));

            Assert.Single(received);
        }

        [Fact]
        public void UnsubscribeRemovesOnlyThatHandlerAndDisposeEndsItsSubscription()
        {
            var key = NewKey();
            var calls = new List<string>();
            EventHandler<MessageEventArgs> first = (_, _) => calls.Add("first");
            MessageCenter.Instance.Subscribe(key, first);
            // Subscribe returns a disposable that ends this handler's subscription.
            var second = MessageCenter.Instance.Subscribe(key, (_, _) => calls.Add("second"));

            MessageCenter.Instance.Unsubscribe(key, first);
            MessageCenter.Instance.Publish(null, new MessageEventArgs(key));
            second.Dispose();
            MessageCenter.Instance.Publish(null, new MessageEventArgs(key));

            // first was removed before the first publish and second was disposed before the next
            // one, so only one "second" is recorded.
            Assert.Equal(new[] { "second" }, calls);
        }

        [Fact]
        public void AHandlerMayUnsubscribeItselfWhileTheMessageIsDelivered()
        {
            var key = NewKey();
            var calls = 0;
            EventHandler<MessageEventArgs> handler = null;
            handler = (_, _) =>
            {
                calls++;
                MessageCenter.Instance.Unsubscribe(key, handler);
            };
            MessageCenter.Instance.Subscribe(key, handler);
            MessageCenter.Instance.Subscribe(key, (_, _) => calls++);

            MessageCenter.Instance.Publish(null, new MessageEventArgs(key));
            MessageCenter.Instance.Publish(null, new MessageEventArgs(key));

            // The first publish runs both handlers (2), and the first one removes itself. The
            // second publish runs only the other handler (1), for 3 in all.
            Assert.Equal(3, calls);
        }
    }
}
