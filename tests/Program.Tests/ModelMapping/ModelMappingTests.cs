/*
 * Tests ModelAdapterRegistry together with the MapTo, Update and MergeTo extension calls, using
 * two small model pairs. InitializeRegistry registers one adapter per pair and passes the registry
 * to the static ModelMapping.Initialize, which the extension calls depend on, so each test calls
 * it first. The adapters declare no members, so all of the behaviour comes from the ModelAdapter
 * base.
 */
using Brireria.Base.Utils.Models;
using Brireria.UI.ModelMapping.Mapping;
using Xunit;

namespace Program.Tests.ModelMapping
{
    public class PersonUi : IUiModel
    {
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class Person : IModel
    {
        public string Name { get; set; }
        public int Age { get; set; }
    }

    /// <summary>
    /// An init-only record is used to show that merge builds a new instance and update refuses to
    /// write into it.
    /// </summary>
    public sealed record PersonCard(string Name, int Age) : IUiModel;

    public class PersonAdapter : ModelAdapter<PersonUi, Person>
    {
    }

    public class PersonCardAdapter : ModelAdapter<PersonCard, Person>
    {
    }

    public class ModelMappingTests
    {
        private static ModelAdapterRegistry InitializeRegistry()
        {
            var registry = new ModelAdapterRegistry();
            registry.Register(typeof(PersonUi), typeof(Person), new PersonAdapter());
            registry.Register(typeof(PersonCard), typeof(Person), new PersonCardAdapter());
            // Each test installs a freshly filled registry here before it uses the extension
            // calls.
            Brireria.UI.ModelMapping.Mapping.ModelMapping.Initialize(registry);
            return registry;
        }

        [Fact]
        public void MapsUpdatesAndMergesThroughTheRegisteredAdapters()
        {
            InitializeRegistry();

            // The round trip maps to Person and back, so both directions of the one registered
            // pair work.
            var model = new PersonUi { Name = "Ann", Age = 30 }.MapTo<Person>();
            Assert.Equal(("Ann", 30), (model.Name, model.Age));
            var ui = model.MapTo<PersonUi>();
            Assert.Equal(("Ann", 30), (ui.Name, ui.Age));

            // Update writes into the same target and keeps values where the source has null.
            var target = new Person { Name = "Bob", Age = 1 };
            // Name is null in the source, so the target keeps "Bob" while Age 5 is copied over.
            var updated = new PersonUi { Name = null, Age = 5 }.Update(target);
            Assert.Same(target, updated);
            Assert.Equal(("Bob", 5), (target.Name, target.Age));

            // Merge leaves the target alone and returns a new object.
            var merged = new PersonUi { Name = "Cy", Age = 7 }.MergeTo(target);
            Assert.NotSame(target, merged);
            Assert.Equal(("Cy", 7), (merged.Name, merged.Age));
            Assert.Equal(("Bob", 5), (target.Name, target.Age));
        }

        [Fact]
        public void InitOnlyTargetsAreRebuiltOnMergeAndRefusedOnUpdate()
        {
            InitializeRegistry();
            var card = new PersonCard("Ann", 30);

            // The null Name keeps "Ann" from the card and Age 40 replaces 30 in a new record; the
            // original card is unchanged.
            var merged = new Person { Name = null, Age = 40 }.MergeTo(card);
            Assert.Equal(new PersonCard("Ann", 40), merged);
            Assert.Equal(new PersonCard("Ann", 30), card);

            // Update writes into the given target, which an init-only record cannot allow, so it
            // throws.
            Assert.Throws<NotSupportedException>(() => new Person { Name = "X", Age = 1 }.Update(card));
        }

        [Fact]
        public void RegistryRejectsDuplicatesAndUnknownPairs()
        {
            var registry = InitializeRegistry();

            // The reversed type order is treated as the already registered PersonUi–Person pair
            // and is refused.
            Assert.Throws<InvalidOperationException>(() => registry.Register(typeof(Person), typeof(PersonUi), new PersonAdapter()));
            // No adapter links PersonUi and PersonCard.
            Assert.Throws<InvalidOperationException>(() => registry.Convert<PersonCard>(new PersonUi()));
            // A null source fails as an argument error, not as an unknown-pair error.
            Assert.Throws<ArgumentNullException>(() => registry.Convert<Person>(null));
        }
    }
}
