namespace ObsaTia.Core.Telephony.Audio;

/// <summary>One active audio endpoint, as described by Core Audio. Pure data so the router stays testable — no
/// P/Invoke types leak past the provider that fills it in.</summary>
internal sealed record EndpointInfo(string Id, EndpointFlow Flow, string Name, string DeviceName, Guid ContainerId,
    FormFactor Form, bool DefaultConsole = false, bool DefaultComms = false, long Arrival = 0);

/// <summary>The concrete capture/render endpoints a call should use — device ids for WASAPI (a render id only
/// when the microphone has a paired playback device).</summary>
internal sealed record AudioRoute(string? CaptureId, string? RenderId, RouteKind Kind, string Note);

/// <summary>Decides which microphone feeds the call and which playback device the customer is heard on.
///
/// Headset-like microphones (jack microphones, or any with a paired playback device) win over other external
/// microphones; then the communications default, the console default, the most recent arrival and the name
/// decide. When no external or jack microphone is present the computer's own microphone and speaker are used.
///
/// Pure computation: the provider gathers endpoints, this picks.</summary>
internal static class AudioRouter
{
    /// <summary>The container id of the "system" pseudo-container Windows hangs onboard endpoints under.
    /// Onboard devices use either this or a nil container; external devices carry a per-unit GUID.</summary>
    public static readonly Guid SystemContainer = new("00000000-0000-0000-ffff-ffffffffffff");

    /// <summary>Microphone-ish names that are loopback/what-you-hear or virtual sources, not a person speaking
    /// into one.</summary>
    private static readonly string[] NotMicrophone =
    [
        "stereo mix", "стерео микшер", "стереомикшер", "wave out mix", "what u hear", "what you hear",
        "loopback", "line in", "линейный вход", "лин. вход", "cable output", "vb-audio", "voicemeeter",
        "virtual audio", " aux", "разъем aux", "cd audio", "cd-audio", "компакт-диск"
    ];

    /// <summary>Markers of an on-chassis capture array — "array"/"internal"/"built-in" phrasing and its
    /// localised forms. Lowercase substrings, matched case-insensitively.</summary>
    private static readonly string[] BuiltIn =
    ["array", "internal", "built-in", "builtin", "integrated", "встроен", "массив", "внутрен", "набор микрофон"];

    /// <summary>Microphone class.</summary>
    private enum MicClass { Internal, Jack, External }

    public static AudioRoute Decide(IReadOnlyList<EndpointInfo> endpoints, bool isLaptop)
    {
        var mics = endpoints.Where(IsMicrophone).ToList();
        var renders = endpoints.Where(e => e.Flow == EndpointFlow.Render).ToList();

        // Each microphone is classified against the full microphone list, because the laptop rule
        // looks at its onboard neighbours.
        var candidates = mics.Select(m => new { Mic = m, Cls = Classify(m, isLaptop, mics) })
            .Where(x => x.Cls != MicClass.Internal)
            .Select(x => new { x.Mic, x.Cls, Paired = PairedRender(x.Mic, x.Cls, renders) })
            .OrderByDescending(x => IsHeadsetLike(x.Mic, x.Cls, x.Paired) ? 1 : 0)
            .ThenByDescending(x => x.Mic.DefaultComms ? 1 : 0)   // the endpoint a Communications app would pick
            .ThenByDescending(x => x.Mic.DefaultConsole ? 1 : 0)
            .ThenByDescending(x => x.Mic.Arrival)
            .ThenBy(x => x.Mic.Name, StringComparer.OrdinalIgnoreCase).ToList();

        if (candidates.Count > 0)
        {
            var best = candidates[0];
            var label = Label(best.Mic);
            if (IsHeadsetLike(best.Mic, best.Cls, best.Paired))
                return new(best.Mic.Id, best.Paired?.Id, RouteKind.Headset,
                           (best.Cls == MicClass.Jack ? "Mikrofon ulangan: " : "Quloqchin ulangan: ") + label);
            // No render is paired here, so RenderId stays null and the note tells the operator
            // that sound comes from the computer's speaker.
            return new(best.Mic.Id, null, RouteKind.ExternalMic, $"Tashqi mikrofon: {label}; ovoz kompyuter karnayidan");
        }
        // Candidates can only be empty when there are no microphones or every microphone is
        // Internal, so this picks among the computer's own microphones. comp is null only when no
        // microphone passed IsMicrophone.
        var comp = mics.OrderByDescending(m => m.DefaultComms ? 1 : 0)
            .ThenByDescending(m => m.DefaultConsole ? 1 : 0)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        return new(comp?.Id, null, RouteKind.Computer,
                   comp is not null ? "Quloqchin ulanmagan: kompyuterning oʻz mikrofoni va karnayi"
                                    : "Mikrofon ulanmagan: ovoz kompyuter karnayidan");
    }

    /// <summary>The render (playback) endpoint paired with a given microphone, or null when the microphone is
    /// unknown, is the computer's own, or nothing pairs.</summary>
    public static string? RenderFor(string captureId, IReadOnlyList<EndpointInfo> endpoints, bool isLaptop)
    {
        var mics = endpoints.Where(IsMicrophone).ToList();
        var mic = mics.FirstOrDefault(m => string.Equals(m.Id, captureId, StringComparison.OrdinalIgnoreCase));
        // An id that is missing or filtered out as a non-microphone yields no render rather than
        // an error.
        if (mic is null) return null;
        var cls = Classify(mic, isLaptop, mics);
        // This uses the same Classify and PairedRender as Decide, so a route chosen earlier
        // resolves to the same render while the endpoint set is unchanged.
        return cls == MicClass.Internal ? null : PairedRender(mic, cls, endpoints.Where(e => e.Flow == EndpointFlow.Render).ToList())?.Id;
    }

    /// <summary>
    /// Both the nil GUID and the system container count as onboard, and any other container id is a
    /// separate unit.
    /// </summary>
    private static bool Onboard(EndpointInfo e) => e.ContainerId == Guid.Empty || e.ContainerId == SystemContainer;

    internal static bool IsMicrophone(EndpointInfo e)
        => e.Flow == EndpointFlow.Capture
           && e.Form is not (FormFactor.RemoteNetworkDevice or FormFactor.LineLevel
                             or FormFactor.UnknownDigitalPassthrough or FormFactor.Spdif
                             or FormFactor.DigitalAudioDisplayDevice)
           && !(e.Name + " " + e.DeviceName).ContainsAny(NotMicrophone);

    private static bool ContainsAny(this string text, string[] words)
        => words.Any(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);

    private static MicClass Classify(EndpointInfo mic, bool isLaptop, List<EndpointInfo> allMics)
    {
        // A microphone outside the onboard containers is a separate device.
        if (!Onboard(mic)) return MicClass.External;
        // A headset or handset form factor makes an onboard microphone a jack before the name is
        // checked, so such an endpoint is never Internal even if its name holds a built-in marker.
        if (mic.Form is FormFactor.Headset or FormFactor.Handset) return MicClass.Jack;
        if (mic.Name.ContainsAny(BuiltIn)) return MicClass.Internal;
        // On a laptop an onboard microphone is a jack only when a separate built-in array exists beside it.
        return !isLaptop ? MicClass.Jack
             : allMics.Any(o => !ReferenceEquals(o, mic) && Onboard(o) && o.Name.ContainsAny(BuiltIn)) ? MicClass.Jack : MicClass.Internal;
    }

    private static bool IsDigitalOut(EndpointInfo r)
        => r.Form is FormFactor.RemoteNetworkDevice or FormFactor.LineLevel or FormFactor.UnknownDigitalPassthrough
                  or FormFactor.Spdif or FormFactor.DigitalAudioDisplayDevice;

    /// <summary>
    /// An external microphone first pairs with a render in its own container. Failing that, it
    /// pairs with any non-digital render whose device name matches. That second match may be
    /// onboard, and it is skipped when the microphone has no device name.
    /// </summary>
    private static EndpointInfo? PairedRender(EndpointInfo mic, MicClass cls, List<EndpointInfo> renders)
    {
        // External microphone: a playback endpoint on the SAME physical device, else one with the same device name.
        if (cls == MicClass.External)
            return renders.Where(r => !Onboard(r) && r.ContainerId == mic.ContainerId)
                          .OrderByDescending(r => r.Form is (FormFactor.Headset or FormFactor.Handset) ? 2 : r.Form == FormFactor.Headphones ? 1 : 0)
                          .ThenByDescending(r => r.DefaultComms ? 1 : 0).ThenByDescending(r => r.DefaultConsole ? 1 : 0)
                          .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                ?? (string.IsNullOrWhiteSpace(mic.DeviceName) ? null :
                    renders.Where(r => !IsDigitalOut(r) && string.Equals(r.DeviceName, mic.DeviceName, StringComparison.OrdinalIgnoreCase))
                           .OrderByDescending(r => r.Form is FormFactor.Headphones or (FormFactor.Headset or FormFactor.Handset) ? 1 : 0)
                           .ThenByDescending(r => r.DefaultConsole ? 1 : 0).ThenByDescending(r => r.DefaultComms ? 1 : 0)
                           .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault());
        // Onboard microphone: an onboard analogue output, preferring the same device name and headphone-like forms.
        return renders.Where(r => Onboard(r) && !IsDigitalOut(r))
                      .OrderByDescending(r => string.Equals(r.DeviceName, mic.DeviceName, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                      .ThenByDescending(r => r.Form is (FormFactor.Headset or FormFactor.Handset) or FormFactor.Headphones ? 1 : 0)
                      .ThenByDescending(r => r.DefaultConsole ? 1 : 0).ThenByDescending(r => r.DefaultComms ? 1 : 0)
                      .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
    }

    /// <summary>
    /// A jack microphone counts as headset-like even with no paired render, so Decide can return a
    /// Headset route whose RenderId is null.
    /// </summary>
    private static bool IsHeadsetLike(EndpointInfo mic, MicClass cls, EndpointInfo? render)
        => cls == MicClass.Jack || render is not null || mic.Form is FormFactor.Headset or FormFactor.Handset;

    /// <summary>The device name when it is known and the endpoint is not onboard; otherwise the endpoint's own
    /// name.</summary>
    private static string Label(EndpointInfo e)
        => string.IsNullOrWhiteSpace(e.DeviceName) || Onboard(e) ? e.Name : e.DeviceName;
}
