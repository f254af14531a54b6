/// <summary>
/// Describes an error received from the server.
/// </summary>
public class Error : ServerObject {
    /// <summary>
    /// Values compared with ErrorCode; ERROR_BLOCKED is the code for a banned account.
    /// </summary>
    public const int ERROR_COMMON = 0;
    public const int ERROR_OAUTH = 1;
    public const int ERROR_CLIENT = 2;
    public const int ERROR_MAINTENANCE = 3;
    public const int ERROR_TOKEN_EXPIRED = 4;
    // Account was banned
    public const int ERROR_BLOCKED = 5;
    public const int ERROR_2FA_CODE_REQUIRED = 6;

    private int id;
    private int errorCode;
    private string message;
    private string reason;
    /// <summary>
    /// Stays -1 when the server sends no reasonCode.
    /// </summary>
    private int reasonCode = -1;
    private long until;
    private string appealURL;
    public int ID { get { return this.id; } }
    public int ErrorCode { get { return this.errorCode; } }
    public string Message { get { return this.message; } }
    /// <summary>
    /// Reason and AppealURL return "" instead of null when the server sent nothing.
    /// </summary>
    public string Reason { get { return this.reason ?? ""; } }
    public int ReasonCode { get { return this.reasonCode; } }
    public long Until { get { return this.until; } }
    public string AppealURL { get { return this.appealURL ?? ""; } }

    /// <summary>
    /// Initializes a new instance of the <see cref="Error"/> class.
    /// </summary>
    /// <param name="data">Data.</param>
    public Error(Data data) {
        this.SetData(data);
    }

    /// <summary>
    /// Builds an error locally without a payload, so reason, until and appeal fields keep their
    /// defaults.
    /// </summary>
    public Error(int idCode, int internalErrorCode, string msg) {
        this.id = idCode;
        this.errorCode = internalErrorCode;
        this.message = msg;
    }
}
