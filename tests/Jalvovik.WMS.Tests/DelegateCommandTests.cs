/*
 * Checks that DelegateCommand drops an Execute call made from inside its own running action, then
 * runs again once that action returns.
 */
using Jalvovik.WMS.Interfaces;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class DelegateCommandTests
    {
        [Fact]
        public void Execute_CalledFromInsideItsOwnAction_IsIgnoredUntilTheActionEnds()
        {
            var runs = 0;
            // Assigned null first so the lambda can capture the command and call back into it.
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
