namespace BrideZo.Core;
/// <summary>
/// 창 스냅 후보. 프레임은 범위 캡처가 쓰는 것과 같은 포인트 좌표계다. <see cref="Title"/>은 없을 수 있다.
/// </summary>
public sealed record WindowInfo(uint Id, RectD Frame, string OwnerName, string? Title);
