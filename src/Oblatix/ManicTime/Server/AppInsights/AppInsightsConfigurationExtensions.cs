/*
 * Sets up Application Insights sampling at startup from AppInsightsSamplingSettings. When a
 * Percentage from 0 to 100 is configured, it may add ExtendedSamplingTelemetryProcessor, then adds
 * sampling and builds the default sink's processor chain. ExtendedSamplingTelemetryProcessor sets
 * SamplingPercentage to 100 on sampling-capable items that match a severity or category rule, and
 * every item is then passed to the next processor.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
        // When Percentage is null, both lifted comparisons are false, so nothing is configured.
        // Out-of-range values such as 150 or -1 are skipped as well.
        if (settings.Percentage >= 0 && settings.Percentage <= 100)
        {
            var builder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink
                .TelemetryProcessorChainBuilder;
            // The extra processor is added only when an exclusion rule is set. Because it is added
            // before UseSampling, it runs earlier in the chain than the sampler.
            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
            {
                builder.Use(
                    next
                        => new ExtendedSamplingTelemetryProcessor(
                            next,
                            settings.ExcludedCategories,
                            settings.ExcludedMinSeverityLevel)
                );
            }

            // For example, ["Event", "Exception"] becomes "Event,Exception". A null list passes
            // null.
            var excludedTypesList = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);

            builder.UseSampling(settings.Percentage.Value, excludedTypesList);
            // Build puts the processors registered above onto the default sink's chain, so this
            // call must come after all Use calls.
            builder.Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>()
                .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
            logger.LogInformation("Sampling enabled: " + settings.ToJson());
        }

        return app;
    }
}

/// <summary>
/// Bound through IOptions, and every property may be left unset.
/// </summary>
public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }

    public string[] ExcludedTypes { get; set; }

    public string[] ExcludedCategories { get; set; }

    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[] _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(
        ITelemetryProcessor next,
        string[] excludedCategories,
        SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        // Items that do not support sampling are not changed, but every item still goes on to
        // _next.
        if (telemetry is ISupportSampling supportSampling)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSampling.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel.HasValue)
        {
            if (telemetry is TraceTelemetry traceTelemetry)
            {
                // The threshold is inclusive: a minimum of Warning matches Warning, Error and
                // Critical. A trace with no severity compares false.
                return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        if (_excludedCategories?.Any() == true)
        {
            // The category comes from the item's "CategoryName" property. Items where that
            // property is missing or blank never match.
            if (telemetry is ISupportProperties p
                && p.Properties.TryGetValue("CategoryName", out var categoryName)
                && !string.IsNullOrWhiteSpace(categoryName))
            {
                // This is a case-insensitive prefix match, so "Microsoft" matches
                // "microsoft.AspNetCore.Hosting". An empty entry in the list would match every
                // category.
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }
        }

        return false;
    }
}
