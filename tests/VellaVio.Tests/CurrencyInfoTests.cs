/*
 * Checks that CurrencyInfo built from a server currency object formats amounts by its symbol,
 * placement, decimal count and separators.
 */
using System.Text.Json.Nodes;

namespace VellaVio.Tests;

public class CurrencyInfoTests
{
    /// <summary>
    /// Cases include rounding that carries into a new group (999999.6 with no decimals gives 1 000
    /// 000), a minus sign after a leading symbol, and padding to two decimals.
    /// </summary>
    [Theory]
    [InlineData("""{"symbol":"$","position":"before","decimal_places":2,"decimal_point":".","thousands_sep":","}""", 1234567.891, "$ 1,234,567.89")]
    [InlineData("""{"symbol":"€","position":"after","decimal_places":2,"decimal_point":",","thousands_sep":"."}""", 1234.5, "1.234,50 €")]
    [InlineData("""{"symbol":"₡","position":"before","decimal_places":0,"decimal_point":",","thousands_sep":" "}""", 999999.6, "₡ 1 000 000")]
    [InlineData("""{"symbol":"$","position":"before","decimal_places":2,"decimal_point":".","thousands_sep":","}""", -1234.5, "$ -1,234.50")]
    [InlineData("""{"symbol":"$","position":"after","decimal_places":2,"decimal_point":".","thousands_sep":","}""", 0.05, "0.05 $")]
    public void Format_FollowsServerCurrency(string currency, double amount, string expected)
    {
        Assert.Equal(expected, CurrencyInfo.FromConfig(JsonNode.Parse(currency)).Format(amount));
    }
}
