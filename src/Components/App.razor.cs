/*
 * Renders the whole HTML page shell: a head with stylesheets and a HeadOutlet, and a body with the
 * Routes component followed by the Blazor and MudBlazor scripts. HeadOutlet and Routes both run in
 * InteractiveServer mode, so pages and the head content they set are driven over a server
 * connection. When the component is rendered inside an HTTP request, OnInitialized also writes the
 * culture cookie, so CookieRequestCultureProvider resolves the same culture on later requests.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using System.Globalization;

namespace jalmevio.Components
{
    public class App : ComponentBase
    {
        [CascadingParameter]
        public HttpContext? HttpContext { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed constants that let the renderer match elements between
            // renders, so each call keeps its own number.
            builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
            builder.OpenElement(1, "html");
            builder.AddAttribute(2, "lang", "en");

            builder.OpenElement(3, "head");
            builder.AddMarkupContent(4,
                "<meta charset=\"utf-8\">\r\n" +
                "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n" +
                "    <base href=\"/\">\r\n" +
                "    <link rel=\"stylesheet\" href=\"bootstrap/bootstrap.min.css\">\r\n" +
                "    <link rel=\"stylesheet\" href=\"app.css\">\r\n" +
                "    <link rel=\"stylesheet\" href=\"jalmevio.styles.css\">\r\n" +
                "    <link rel=\"icon\" type=\"image/png\" href=\"favicon.png\">\r\n" +
                "    <link href=\"_content/MudBlazor/MudBlazor.min.css\" rel=\"stylesheet\">\r\n" +
                "    ");
            // HeadOutlet renders head content such as page titles that routed pages set, so it
            // needs the same interactive mode as Routes to update after navigation.
            builder.OpenComponent<HeadOutlet>(5);
            builder.AddComponentRenderMode(RenderMode.InteractiveServer);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(6, "\r\n\r\n");

            builder.OpenElement(7, "body");
            builder.OpenComponent<Routes>(8);
            builder.AddComponentRenderMode(RenderMode.InteractiveServer);
            builder.CloseComponent();
            builder.AddMarkupContent(9,
                "\r\n    <script src=\"_framework/blazor.web.js\"></script>\r\n" +
                "    <script src=\"_content/MudBlazor/MudBlazor.min.js\"></script>\r\n" +
                "    ");
            // Declares global functions that .NET code can call by name through JS interop;
            // copyToClipboard only logs success or failure to the console and returns nothing to
            // the caller.
            builder.AddMarkupContent(10,
                "<script>\r\n" +
                "        function reloadPage() {\r\n" +
                "            location.reload();\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        function copyToClipboard(text) {\r\n" +
                "            navigator.clipboard.writeText(text).then(() => {\r\n" +
                "                console.log('Text copied to clipboard');\r\n" +
                "            }).catch(err => {\r\n" +
                "                console.error('Failed to copy text: ', err);\r\n" +
                "            });\r\n" +
                "        }\r\n" +
                "    </script>");
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // HttpContext is cascaded only while rendering within an HTTP request and is null
            // otherwise, so the null-conditional call skips writing the cookie in that case;
            // MakeCookieValue builds the "c=…|uic=…" pair from the current culture and UI culture.
            HttpContext?.Response.Cookies.Append(
                CookieRequestCultureProvider.DefaultCookieName,
                CookieRequestCultureProvider.MakeCookieValue(
                    new RequestCulture(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture)));
        }
    }

}
