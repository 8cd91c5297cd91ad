namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// "device" 메시지 페이로드 — 원격 hello (앱 하판 dev).
/// LOCK5-TOUCH-SPEC §6 `{"name","fw","serial","ks2","band":[a,b],"thr":[t1,t2]}`를 타입화.
/// serial은 base64, band/thr은 2요소 배열로 평탄화한다(직렬화 용이).
/// </summary>
public sealed record RemoteHello(
    string Name, string Fw, string Serial, bool Ks2,
    int BandLow, int BandHigh, float Thr1, float Thr2);

/// <summary>"fw_begin" 요청 페이로드. Hw=null ⇒ 자동 해석(디바이스 H0 PID).</summary>
public sealed record FwBeginMsg(int ReqId, int? Hw);

/// <summary>"fw_ready" 페이로드 — 부트로더(hex 수신 대기) 진입 결과.</summary>
public sealed record FwReadyMsg(int ReqId, bool Ok, string BlPort, string Error);

/// <summary>"fw_cmd_recv" push 페이로드 — hex보낸이트가 빌려간 HID 한 프레임.</summary>
public sealed record FwCmdMsg(int Seq, int Cmd, byte[] Payload, int TimeoutMs);

/// <summary>"fw_resp" 요청 페이로드 — hex보낸이트 응답(Result: done|error|timeout|aborted).</summary>
public sealed record FwRespMsg(int Seq, string Result, int? Status, byte[]? Data);

/// <summary>"fw_end" 요청 페이로드 — 앱 부팅(BootApp 우선)으로 재연결.</summary>
public sealed record FwEndMsg(int ReqId, bool BootApp);

/// <summary>"fw_done" 페이로드 — 재연결 결과.</summary>
public sealed record FwDoneMsg(int ReqId, bool Reconnected, string Fw);
