/*
 * Renders the NotFound page under the en-US and de-DE UI cultures and checks that its heading
 * comes from that language's resources. The previous UI culture is restored in finally, so later
 * tests on the same thread are not left in German.
 */
using System.Globalization;
using Bunit;
using Evtatec.Shared.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace Evtatec.Tests.Shared;

public class ResourcesTests
{
    [Theory]
    [InlineData("en-US", "Page not found")]
    [InlineData("de-DE", "Seite nicht gefunden")]
    public void Pages_read_their_text_from_the_resources_of_the_UI_language(string culture, string title)
    {
        var previous = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        try
        {
            using var context = new BunitContext();
            context.Services.AddLocalization();

            var page = context.Render<NotFound>();

            Assert.Equal(title, page.Find("h1").TextContent);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }
}
