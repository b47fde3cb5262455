namespace QuaneTia;

/// <summary>A message for the user: a title, an optional detail and an optional link button.</summary>
public sealed record UserMessage(string Title, string Detail = "", string? ActionLabel = null, string? ActionUrl = null);

public static class Messages
{
    /// 서버가 거절한 사유를 그대로 보여 준다. 100 은 서버가 세션을 끝낸 것
    public static UserMessage FromApi(ApiException ex) => ex.Code == 100
        ? new("접속이 종료되었습니다", ex.Message + "\n다시 로그인해 주세요.")
        : new(ex.Message.Length > 0 ? ex.Message : $"요청을 처리하지 못했습니다 (코드 {ex.Code})");

    public static UserMessage Network(Exception ex)
        => new("서버에 연결할 수 없습니다", "인터넷 연결을 확인한 뒤 잠시 후 다시 시도해 주세요. (" + ex.Message + ")");
}
