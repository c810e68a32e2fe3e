using Jalvovik.WMS.Interfaces;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class DelegateCommandTests
    {
        [Fact]
        public void CanExecute_WithoutPredicate_IsAlwaysTrue()
        {
            var command = new DelegateCommand(_ => { });

            Assert.True(command.CanExecute(null));
        }

        [Fact]
        public void CanExecute_WithPredicate_AsksThePredicateWithTheParameter()
        {
            var command = new DelegateCommand(_ => { }, parameter => (string)parameter == "go");

            Assert.True(command.CanExecute("go"));
            Assert.False(command.CanExecute("stop"));
        }

        [Fact]
        public void Execute_CalledFromInsideItsOwnAction_IsIgnoredUntilTheActionEnds()
        {
            var runs = 0;
            DelegateCommand command = null;
            command = new DelegateCommand(_ =>
            {
                runs++;
                if (runs == 1)
                {
                    command.Execute(null);
                }
            });

            command.Execute(null);
            Assert.Equal(1, runs);

            command.Execute(null);
            Assert.Equal(2, runs);
        }
    }
}
