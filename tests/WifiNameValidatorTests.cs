/*
 * Validate returns null for acceptable names, including one of 32 ASCII characters, and a message
 * for each rejected name. Seventeen 'é' characters make 34 UTF-8 bytes.
 */
using DorreRel.Core.Models;

namespace DorreRel.Tests;

public class WifiNameValidatorTests
{
    [Fact]
    public void RejectsEmptyTooLongQuotedStarredAndControlNames_AcceptsAPlainOne()
    {
        Assert.Null(WifiNameValidator.Validate("Mock Home"));
        Assert.Null(WifiNameValidator.Validate(new string('x', 32)));

        Assert.All(new[] { "", new string('é', 17), "bad\"quote", "star*", "ctl\u0001" },
            name => Assert.NotNull(WifiNameValidator.Validate(name)));
    }
}
