namespace ObsaTia.Core.Telephony.Audio;

/// <summary>
/// The sound device pair for calls, as labels of pjsip's device lists (null: the Windows default), the
/// Windows endpoint of that microphone when known, and the router's note on the choice.
/// </summary>
internal sealed record AudioPlan(string? CaptureLabel, string? PlaybackLabel, string? CaptureEndpointId, string Note);

/// <summary>
/// Joins <see cref="AudioRouter"/> to pjsip's device lists. The operator's own choice of a device wins;
/// for what is left on automatic, the router picks among the Windows endpoints (a chosen microphone
/// keeps its paired playback device), and the pick is found in pjsip's list by its friendly name.
/// </summary>
internal static class AudioPlanner
{
    public static AudioPlan Plan(string? capture, string? playback, List<string> captures, List<string> playbacks)
        => Plan(capture, playback, captures, playbacks, AudioEndpoints.List(), AudioEndpoints.IsLaptop());

    internal static AudioPlan Plan(string? capture, string? playback, List<string> captures, List<string> playbacks,
        IReadOnlyList<(EndpointInfo Info, string FriendlyName)> endpoints, bool isLaptop)
    {
        var infos = endpoints.Select(e => e.Info).ToList();
        // Without Windows endpoints there is nothing to route: the choice, or the defaults, stand.
        var route = infos.Count == 0 ? null : AudioRouter.Decide(infos, isLaptop);
        var captureLabel = capture ?? LabelOf(route?.CaptureId, endpoints, captures);
        var at = DeviceNames.Resolve(captures, captureLabel);
        var captureId = at < 0 ? null : endpoints.FirstOrDefault(e => e.Info.Flow == EndpointFlow.Capture
                                                                     && DeviceNames.Resolve(captures, e.FriendlyName) == at).Info?.Id;
        var renderId = capture is null ? route?.RenderId
                     : captureId is null ? null : AudioRouter.RenderFor(captureId, infos, isLaptop);
        return new AudioPlan(captureLabel, playback ?? LabelOf(renderId, endpoints, playbacks), captureId,
                             capture is null ? route?.Note ?? "" : "");
    }

    /// <summary>The label in <paramref name="labels"/> of the endpoint <paramref name="id"/>, or null.</summary>
    private static string? LabelOf(string? id, IReadOnlyList<(EndpointInfo Info, string FriendlyName)> endpoints, List<string> labels)
    {
        var name = endpoints.FirstOrDefault(e => e.Info.Id == id).FriendlyName;
        var i = id is null || name is null ? -1 : DeviceNames.Resolve(labels, name);
        return i < 0 ? null : labels[i];
    }
}
