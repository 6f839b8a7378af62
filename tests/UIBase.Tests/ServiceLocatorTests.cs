using System;
using Xunit;

namespace UIBase.Tests
{
    public class ServiceLocatorTests
    {
        public interface IClock { int Now { get; } }

        private class Clock : IClock
        {
            public int Now { get; set; }
        }

        [Fact]
        public void RegistersInstanceLazyAndCreator()
        {
            // ServiceLocator is static and shared, so earlier registrations are cleared first.
            ServiceLocator.Clear();
            int created = 0;
            ServiceLocator.Register<IClock>(() => { created++; return new Clock { Now = 3 }; });
            Assert.Equal(3, ServiceLocator.Get<IClock>().Now);
            ServiceLocator.Get<IClock>();
            // A creator runs on every Get: two calls, two instances.
            Assert.Equal(2, created);

            ServiceLocator.Register(new Lazy<IClock>(() => new Clock { Now = 2 }));
            // A Lazy registration hands out one instance for every Get.
            Assert.Same(ServiceLocator.Get<IClock>(), ServiceLocator.Get<IClock>());
            Assert.Equal(2, ServiceLocator.Get<IClock>().Now);

            IClock instance = new Clock { Now = 1 };
            ServiceLocator.Register(instance);
            Assert.Same(instance, ServiceLocator.Get<IClock>());

            // Registrations stack. Each UnRegister removes the latest and the one before comes
            // back: Lazy (2), then creator (3), then nothing.
            ServiceLocator.UnRegister<IClock>();
            Assert.Equal(2, ServiceLocator.Get<IClock>().Now);
            ServiceLocator.UnRegister<IClock>();
            Assert.Equal(3, ServiceLocator.Get<IClock>().Now);
            ServiceLocator.UnRegister<IClock>();
            Assert.Null(ServiceLocator.Get<IClock>());
            // Lookup is by the registered type only, and Clock itself was never registered.
            Assert.Null(ServiceLocator.Get<Clock>());
        }

        [Fact]
        public void SecondCreatorForTypeIsRefused()
        {
            ServiceLocator.Clear();
            ServiceLocator.Register<IClock>(() => new Clock());
            // A second creator is refused, even though an instance and a Lazy could be stacked
            // over a creator.
            Assert.Throws<ArgumentException>(() => ServiceLocator.Register<IClock>(() => new Clock()));
        }
    }
}
