namespace Norrebex.UI.Views;

/// <summary>Viewer의 Definition of Done 진행 카운터(값 타입). "완료/전체" 형태의 텍스트를 만든다.
/// Total&lt;=0 → "".</summary>
internal readonly record struct DodCounter(int Done, int Total)
{
    /// <summary>
    /// Done is never checked against Total, so (7, 5) prints "7/5".
    /// </summary>
    internal string Text => Total <= 0 ? "" : $"{Done}/{Total}";
}
