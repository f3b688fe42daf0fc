/*
 * Runs the preview engine and recommender only while the license is valid and of the Engineering
 * edition. Access is checked both before and after the awaited work, so a license that lapses
 * mid-run discards the result and throws instead of returning it. Subscriptions to AccessChanged
 * are passed straight through to the license service's LicenseChanged event.
 */
using PidLab.Core.Preview; using System.Collections.Immutable; using System.Security.Cryptography; using System.Text;

namespace TelteRex.Services;
public interface IPlantTestPreviewService
{
    bool HasAccess { get; }
    event EventHandler? AccessChanged;
    Task<PreviewResult> CalculateAsync(PreviewInput input, CancellationToken cancellation, IProgress<PreviewProgress>? progress = null);
    /// <summary>
    /// Implementers that do not override this default body throw NotSupportedException on every
    /// call.
    /// </summary>
    Task<PreviewRecommendation> RecommendAsync(PreviewInput input, CancellationToken cancellation, IProgress<PreviewRecommendationProgress>? progress = null, PreviewRecommendationOptions? options = null) => throw new NotSupportedException();
}
public sealed class PlantTestPreviewService(ILicenseService license) : IPlantTestPreviewService
{
    public bool HasAccess => license.HasValidLicense && license.Edition == TelteRex.Licensing.LicenseEdition.Engineering;
    /// <summary>
    /// No handler is stored here; adding or removing one changes the license service's own event
    /// list.
    /// </summary>
    public event EventHandler? AccessChanged { add => license.LicenseChanged += value; remove => license.LicenseChanged -= value; }
    public async Task<PreviewResult> CalculateAsync(PreviewInput input, CancellationToken cancellation, IProgress<PreviewProgress>? progress = null)
    { if (!HasAccess) throw new UnauthorizedAccessException("A valid Engineering license or Engineering trial is required."); var result = await PreviewEngine.CalculateAsync(input, cancellation, progress).ConfigureAwait(false); if (!HasAccess) throw new UnauthorizedAccessException("Engineering access expired during calculation. Existing drafts and results are retained."); return result; }

    public async Task<PreviewRecommendation> RecommendAsync(PreviewInput input, CancellationToken cancellation, IProgress<PreviewRecommendationProgress>? progress = null, PreviewRecommendationOptions? options = null)
    { if (!HasAccess) throw new UnauthorizedAccessException("A valid Engineering license or Engineering trial is required."); var result = await PreviewRecommender.RecommendAsync(input, cancellation, progress, options).ConfigureAwait(false); if (!HasAccess) throw new UnauthorizedAccessException("Engineering access expired during recommendation. Existing drafts and results are retained."); return result; }
}
