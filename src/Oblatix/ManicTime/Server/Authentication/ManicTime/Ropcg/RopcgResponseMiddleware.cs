/*
 * After the rest of the pipeline has run, replaces the body of a 401 response whose headers have
 * not started and whose WWW-Authenticate is exactly "Bearer". The new body is a JSON home resource
 * linking to the token endpoint. It is written with the first Newtonsoft JSON output formatter
 * registered in MVC, with a content type chosen from the request headers.
 */
using System.Net.Http.Headers;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgResponseMiddleware
{
    readonly RequestDelegate _next;

    public RopcgResponseMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options,
        Microsoft.AspNetCore.Mvc.Infrastructure.IHttpResponseStreamWriterFactory writerFactory)
    {
        await _next(context);

        // The whole header is compared to "Bearer", so the test fails if more than one
        // WWW-Authenticate value is present. HasStarted must be false because headers and status
        // cannot change once sending has begun.
        if (context.Response.Headers[HeaderNames.WWWAuthenticate] != "Bearer" ||
            context.Response is not
            {
                StatusCode: StatusCodes.Status401Unauthorized,
                HasStarted: false
            } response)
        {
            return;
        }

        var homeResource = new V3HomeResource
        {
            Links = new[]
            {
                V3Link.Create("manictime/token", uris.Token())
            }
        };

        // MVC output formatters.
        var formatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
        // First requires a NewtonsoftJsonOutputFormatter among the MVC output formatters; the
        // writer factory supplies the response writer.
        var writeContext = new OutputFormatterWriteContext(context.Response.HttpContext,
            writerFactory.CreateWriter, typeof(V3HomeResource), homeResource);

        // Determine the best format.
        var mediaType = context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ??
                        context.Request.Headers[HeaderNames.ContentType].FirstOrDefault() ?? "";
        // Accept is tried first, then Content-Type. For "application/json, text/plain", the header
        // is split and trimmed, and the formatter's first supported type equal to any entry,
        // ignoring case, is chosen. Entries with parameters such as q values never match, and with
        // no match writeContext.ContentType stays unset.
        var mediaTypes = mediaType.Split(',').Select(a => a.Trim());
        var bestMediaType = formatter.SupportedMediaTypes.FirstOrDefault(a =>
            mediaTypes.Any(c => c.Equals(a, StringComparison.OrdinalIgnoreCase)));
        if (bestMediaType != null)
        {
            writeContext.ContentType = new StringSegment(bestMediaType);
        }

        await formatter.WriteAsync(writeContext);
    }
}
