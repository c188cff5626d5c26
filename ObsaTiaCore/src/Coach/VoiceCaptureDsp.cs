/*
 * Wraps the Windows voice capture DSP as a COM object that captures and cleans microphone audio
 * itself and hands out processed 16-bit mono PCM. The constructor creates the object, sets its
 * properties through IPropertyStore, pins the output format, allocates streaming resources, then
 * exposes a managed IMediaBuffer to it as a raw COM pointer. Pump repeatedly asks the DSP to fill
 * that buffer, copies each result into a reused byte array and passes a span of it to the caller.
 * Calls must go construct, any number of Pump calls, then Dispose.
 */
using System.Runtime.InteropServices;

namespace ObsaTia.Core.Coach;

/// <summary>
/// The Windows Voice Capture DSP (CWMAudioAEC) for the mic path: echo cancellation
/// and noise suppression, with the output pinned to 16-bit mono PCM. Output is pulled
/// into a buffer we allocate and release ourselves.
///
/// Not thread-safe.
/// </summary>
internal sealed class VoiceCaptureDsp : IDisposable
{
    // CWMAudioAEC CLSID.
    private static readonly Guid ClsidCwmAudioAec = new("745057c7-f353-4f2d-a7ee-58434477730e");

    // Media type GUIDs and the AEC property set.
    private static readonly Guid MediaTypeAudio = new("73647561-0000-0010-8000-00aa00389b71"); // MEDIATYPE_Audio
    private static readonly Guid MediaSubtypePcm = new("00000001-0000-0010-8000-00aa00389b71"); // MEDIASUBTYPE_PCM
    private static readonly Guid FormatWaveFormatEx = new("05589f81-c356-11ce-bf01-00aa0055595a"); // FORMAT_WaveFormatEx
    private static readonly Guid AecProps = new("6f52c567-0360-4bd2-9617-ccbf1421c939");

    // CWMAudioAEC property ids.
    private const int SystemMode = 2, DmoSourceMode = 3, DeviceIndexes = 4, FeatureMode = 5, FeatrNs = 8, FeatrAgc = 9;
    private const int SingleChannelAec = 0; // SINGLE_CHANNEL_AEC

    // DMO output flags (mediaobj.h).
    private const int DmoOutputDataBufferIncomplete = 0x01000000;
    /// <summary>
    /// S_FALSE, the success HRESULT that ends the Pump loop.
    /// </summary>
    private const int SFalse = 1;

    /// <summary>
    /// Kept so the same object can be fully released; _dmo and the property store are casts of it.
    /// </summary>
    private readonly object _com;
    private readonly IMediaObject _dmo;
    private readonly DmoBuffer _buffer;
    /// <summary>
    /// Holds one reference from GetComInterfaceForObject, released in Dispose.
    /// </summary>
    private readonly IntPtr _bufferPtr; // COM pointer to our IMediaBuffer
    /// <summary>
    /// Same size as the DSP buffer, sampleRate * 2 bytes; at 16000 Hz that is 32000 bytes, one
    /// second of 16-bit mono.
    /// </summary>
    private readonly byte[] _frame;
    /// <summary>
    /// One-element array reused on every ProcessOutput call, since only one output stream is used.
    /// </summary>
    private readonly DmoOutputDataBuffer[] _out = new DmoOutputDataBuffer[1];
    private bool _disposed;

    public VoiceCaptureDsp(int micIndex, int speakerIndex, int sampleRate = 16000)
    {
        var type = Type.GetTypeFromCLSID(ClsidCwmAudioAec, throwOnError: true)!;
        _com = Activator.CreateInstance(type) ?? throw new COMException("CWMAudioAEC could not be created");
        try
        {
            _dmo = (IMediaObject)_com;
            var props = (IPropertyStore)_com;
            Set(props, SystemMode, PropVariant.I4(SingleChannelAec));
            // Pump only pulls output and the shown code never calls ProcessInput, so the DSP reads
            // the devices itself.
            Set(props, DmoSourceMode, PropVariant.Bool(true));
            // Speaker index goes in the high 16 bits, mic in the low 16; speaker 1 and mic 2 give
            // (1 << 16) | 2 = 65538.
            Set(props, DeviceIndexes, PropVariant.I4((speakerIndex << 16) | (micIndex & 0xFFFF)));
            Set(props, FeatureMode, PropVariant.Bool(true));
            Set(props, FeatrNs, PropVariant.I4(1));
            Set(props, FeatrAgc, PropVariant.Bool(false));

            // Pin the output media type: 16-bit mono PCM WAVEFORMATEX at the requested rate.
            var fmt = Marshal.AllocCoTaskMem(18);
            try
            {
                Marshal.WriteInt16(fmt, 0, (short)1);                      // formatTag = WAVE_FORMAT_PCM
                Marshal.WriteInt16(fmt, 2, (short)1);                      // channels
                Marshal.WriteInt32(fmt, 4, sampleRate);                    // samplesPerSec
                // Bytes per second is rate times blockAlign of 2 (one channel of 2 bytes), so
                // 16000 Hz gives 32000.
                Marshal.WriteInt32(fmt, 8, sampleRate * 2);                // avgBytesPerSec
                Marshal.WriteInt16(fmt, 12, (short)2);                     // blockAlign
                Marshal.WriteInt16(fmt, 14, (short)16);                    // bitsPerSample
                Marshal.WriteInt16(fmt, 16, (short)0);                     // cbSize
                // cbFormat matches the 18-byte allocation, and pbFormat points at it.
                var mt = new DmoMediaType
                {
                    majortype = MediaTypeAudio, subtype = MediaSubtypePcm,
                    bFixedSizeSamples = 1, bTemporalCompression = 0, lSampleSize = 0,
                    formattype = FormatWaveFormatEx, pUnk = IntPtr.Zero, cbFormat = 18, pbFormat = fmt,
                };
                // The format block is freed in the finally whether or not this call succeeds.
                Check(_dmo.SetOutputType(0, ref mt, 0), "SetOutputType");
            }
            finally { Marshal.FreeCoTaskMem(fmt); }

            // Comes after the output type is set and before any Pump call.
            Check(_dmo.AllocateStreamingResources(), "AllocateStreamingResources");

            _buffer = new DmoBuffer(sampleRate * 2);
            _bufferPtr = Marshal.GetComInterfaceForObject(_buffer, typeof(IMediaBuffer));
            _frame = new byte[sampleRate * 2];
        }
        catch
        {
            // Release the COM object if setup fails.
            try { Marshal.FinalReleaseComObject(_com); } catch { }
            // Rethrows the original exception after the release attempt.
            throw;
        }
    }

    private static void Set(IPropertyStore props, int pid, PropVariant value)
    {
        var key = new PropertyKey { fmtid = AecProps, pid = pid };
        // The pid goes into the message so a failing property can be told apart.
        Check(props.SetValue(ref key, ref value), "SetValue " + pid);
    }

    private static void Check(int hr, string what)
    {
        // Only negative HRESULTs fail; S_FALSE and other success codes pass.
        if (hr < 0) throw new COMException($"Voice Capture DSP: {what} failed (0x{hr:X8})", hr);
    }

    /// <summary>
    /// Pulls processed 16-bit PCM from the DSP. <paramref name="deliver"/> is called per
    /// output buffer with a view of the reused frame buffer, valid only for the call.
    /// Returns the number of bytes delivered.
    /// </summary>
    public int Pump(PracticeMicFrame deliver)
    {
        int total = 0, hr, bytes;
        do
        {
            // Reset so the DSP writes from the start of the buffer; it reports the written size
            // through SetLength.
            _buffer.Length = 0;
            // A fresh struct clears dwStatus, so an incomplete flag from the last pass cannot keep
            // the loop going.
            _out[0] = new DmoOutputDataBuffer { pBuffer = _bufferPtr };
            hr = _dmo.ProcessOutput(0, 1, _out, out _);
            if (hr < 0) { Marshal.ThrowExceptionForHR(hr); }
            // Clamped to the frame size; both buffers hold sampleRate * 2 bytes, so this only
            // matters if they diverge.
            bytes = Math.Min(_buffer.Length, _frame.Length);
            if (bytes > 0)
            {
                Marshal.Copy(_buffer.Data, _frame, 0, bytes);
                // The span points into _frame, which the next iteration overwrites, so callers
                // must copy what they keep.
                deliver(_frame.AsSpan(0, bytes));
                total += bytes;
            }
        } while (hr != SFalse
                 && bytes != 0
                 && (_out[0].dwStatus & DmoOutputDataBufferIncomplete) != 0);
        return total;
    }

    public void Dispose()
    {
        // A second Dispose returns here and releases nothing twice.
        if (_disposed) return;
        _disposed = true;
        try { _dmo.FreeStreamingResources(); } catch { }
        // Drops the reference taken by GetComInterfaceForObject.
        if (_bufferPtr != IntPtr.Zero) Marshal.Release(_bufferPtr);
        try { Marshal.FinalReleaseComObject(_com); } catch { }
        // The unmanaged buffer memory is freed last, after the COM references are dropped.
        _buffer.Dispose();
    }

    // ---- Interfaces & structures (mediaobj.h / propsys.h) ----

    [StructLayout(LayoutKind.Sequential)]
    internal struct PropVariant
    {
        /// <summary>
        /// Four 16-bit header fields then two pointer-sized slots, giving 16 bytes on 32-bit and 24
        /// on 64-bit, the PROPVARIANT size.
        /// </summary>
        public ushort vt, reserved1, reserved2, reserved3; public IntPtr value, value2;

        /// <summary>
        /// vt 3 is VT_I4; the int sits in the low bytes of the first value slot.
        /// </summary>
        public static PropVariant I4(int v) => new() { vt = 3, value = v };
        /// <summary>
        /// -1 puts 0xFFFF, VARIANT_TRUE, in the low 16 bits; false is zero.
        /// </summary>
        public static PropVariant Bool(bool b) => new() { vt = 11, value = b ? -1 : IntPtr.Zero }; // VT_BOOL, VARIANT_TRUE
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyKey { public Guid fmtid; public int pid; }

    /// <summary>
    /// Field order and types follow DMO_MEDIA_TYPE so the struct can be passed by ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DmoMediaType
    {
        public Guid majortype, subtype;
        public int bFixedSizeSamples, bTemporalCompression, lSampleSize;
        public Guid formattype;
        public IntPtr pUnk;
        public int cbFormat;
        public IntPtr pbFormat;
    }

    /// <summary>
    /// Mirrors DMO_OUTPUT_DATA_BUFFER; the DSP sets dwStatus and the timing fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DmoOutputDataBuffer { public IntPtr pBuffer; public int dwStatus; public long rtTimestamp, rtTimelength; }

    // IMediaObject declared in v-table order.
    [ComImport, Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMediaObject
    {
        /// <summary>
        /// Every method stays, in order, because COM calls go by v-table slot; unused ones take
        /// IntPtr in place of full types.
        /// </summary>
        [PreserveSig] int GetStreamCount(out int inputs, out int outputs);
        [PreserveSig] int GetInputStreamInfo(int index, out int flags);
        [PreserveSig] int GetOutputStreamInfo(int index, out int flags);
        [PreserveSig] int GetInputType(int index, int typeIndex, IntPtr mt);
        [PreserveSig] int GetOutputType(int index, int typeIndex, IntPtr mt);
        [PreserveSig] int SetInputType(int index, IntPtr mt, int flags);
        [PreserveSig] int SetOutputType(int index, ref DmoMediaType mt, int flags);
        [PreserveSig] int GetInputCurrentType(int index, IntPtr mt);
        [PreserveSig] int GetOutputCurrentType(int index, IntPtr mt);
        [PreserveSig] int GetInputSizeInfo(int index, out int size, out int maxLookahead, out int alignment);
        [PreserveSig] int GetOutputSizeInfo(int index, out int size, out int alignment);
        [PreserveSig] int GetInputMaxLatency(int index, out long latency);
        [PreserveSig] int SetInputMaxLatency(int index, long latency);
        [PreserveSig] int Flush();
        [PreserveSig] int Discontinuity(int index);
        [PreserveSig] int AllocateStreamingResources();
        [PreserveSig] int FreeStreamingResources();
        [PreserveSig] int GetInputStatus(int index, out int flags);
        [PreserveSig] int ProcessInput(int index, IntPtr buffer, int flags, long timestamp, long timelength);
        [PreserveSig] int ProcessOutput(int flags, int count, [In, Out] DmoOutputDataBuffer[] buffers, out int status);
        [PreserveSig] int Lock(int lockIt);
    }

    /// <summary>
    /// Only SetValue is called here; the others keep the v-table slots in place.
    /// </summary>
    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyStore
    {
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetAt(int index, out PropertyKey key);
        [PreserveSig] int GetValue(ref PropertyKey key, out PropVariant value);
        [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant value);
        [PreserveSig] int Commit();
    }

    /// <summary>
    /// Implemented by DmoBuffer below so the DSP can write into memory this class owns.
    /// </summary>
    [ComImport, Guid("59eff8b9-938c-4a26-82f2-95cb84cdc837"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMediaBuffer
    {
        [PreserveSig] int SetLength(int length);
        [PreserveSig] int GetMaxLength(out int maxLength);
        [PreserveSig] int GetBufferAndLength(IntPtr ppBuffer, IntPtr pcbLength);
    }

    /// <summary>Our own IMediaBuffer over unmanaged memory that we allocate and free.</summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    internal sealed class DmoBuffer(int max) : IMediaBuffer, IDisposable
    {
        /// <summary>
        /// E_INVALIDARG, returned for a length outside 0..Max.
        /// </summary>
        private const int EInvalidArg = unchecked((int)0x80070057);

        public readonly int Max = max;
        /// <summary>
        /// Fixed capacity allocated once per buffer and freed only by Dispose.
        /// </summary>
        public readonly IntPtr Data = Marshal.AllocCoTaskMem(max);
        public int Length;

        public int SetLength(int length)
        {
            if (length < 0 || length > Max) return EInvalidArg;
            Length = length;
            return 0;
        }

        public int GetMaxLength(out int maxLength) { maxLength = Max; return 0; }

        public int GetBufferAndLength(IntPtr ppBuffer, IntPtr pcbLength)
        {
            // Either out-pointer may be null; only non-null ones are written.
            if (ppBuffer != IntPtr.Zero) Marshal.WriteIntPtr(ppBuffer, Data);
            if (pcbLength != IntPtr.Zero) Marshal.WriteInt32(pcbLength, Length);
            return 0;
        }

        public void Dispose() => Marshal.FreeCoTaskMem(Data);
    }
}
