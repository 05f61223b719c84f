using ConnectBA.Validator;
using Xunit;

namespace ConnectBA.Tests;

public class CustomerInfoValidatorTests
{
    [Theory]
    [InlineData("Jane Doe", true)]
    [InlineData(null, false)]
    [InlineData("   ", false)]
    [InlineData(" J ", false)]
    [InlineData("101", false)]
    public void NameMustBeTwoToHundredCharactersWithoutBlanksAround(string name, bool valid)
    {
        if (name == "101")
        {
            name = new string('a', 101);
        }
        Assert.Equal(valid, CustomerInfoValidator.ValidateCustomerName(name));
    }

    [Theory]
    [InlineData("jane.doe@example.com", true)]
    [InlineData(null, false)]
    [InlineData("jane@example", false)]
    [InlineData("Jane<jane@example.com>", false)]
    [InlineData("jane..doe@example.com", false)]
    [InlineData("long", false)]
    public void EmailMustBeAPlainAddressTheServerTakes(string email, bool valid)
    {
        if (email == "long")
        {
            email = new string('a', 243) + "@example.com";
        }
        Assert.Equal(valid, CustomerInfoValidator.ValidateCustomerEmail(email));
    }
}
