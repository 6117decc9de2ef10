/*
 * Checks RelayCommand: without a predicate CanExecute is true, with one it returns the predicate's
 * answer for the parameter, and Execute passes its parameter on to the action.
 */
using Xunit;

namespace Cyteza.Ets4.Setup.Tests
{
    public class RelayCommandTests
    {
        [Fact]
        public void WithoutPredicateTheCommandCanExecute()
        {
            Assert.True(new RelayCommand(param => { }).CanExecute(null));
        }

        [Fact]
        public void ThePredicateDecidesAndExecuteHandsOnItsParameter()
        {
            object received = null;
            var command = new RelayCommand(param => received = param, param => "yes".Equals(param));

            Assert.True(command.CanExecute("yes"));
            Assert.False(command.CanExecute("no"));

            command.Execute("given");
            Assert.Equal("given", received);
        }
    }
}
