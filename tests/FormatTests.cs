/*
 * Checks how AppModel reformats typed join codes and how one-time passwords are shown and
 * compared.
 */
using CysaLix;
using Xunit;

namespace CysaLix.Tests;

public class FormatTests
{
    [Fact]
    public void CodesAreShapedAndToldApart()
    {
        var model = new AppModel(Rig.NewFolder());
        model.JoinCode = "abcd";
        // Four letters are upper-cased and split after three, so abcd becomes ABC-D, and the
        // result is not yet a whole code.
        Assert.Equal(("ABC-D", false, false), (model.JoinCode, model.LongCode, IDFormat.IsWhole(model.JoinCode)));
        model.JoinCode = "123456789";
        model.JoinPassword = "x";
        Assert.Equal(("123 456 789", true, true), (model.JoinCode, model.LongCode, model.CanConnect));
        Assert.False(IDFormat.IsWhole("012 345 678"));

        var password = OneTimePassword.Generate();
        Assert.True(OneTimePassword.Matches(password, OneTimePassword.Display(password).ToUpper()));
        Assert.False(OneTimePassword.Matches("", ""));
    }
}
