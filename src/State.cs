/// Where the install is, in the order things happen.
///
/// 2026-08-18, on first run: "自动安装 core，然后这个时候需要打开
/// 127.0.0.1 3080，然后里面有一个很酷炫的动画告诉他我们正在安装…然后里面有一个
/// 进度条…失败了可以 retry…完成后告诉用户安装了什什么 core 和 app 的版本，
/// 然后有一个 Start 按钮." A state the app can explain in one line of English.
internal enum State
{
    /// <summary>
    /// Order matters: states are listed in the order an install moves through them.
    /// </summary>
    NotInstalled,
    Installing,
    Starting,
    Installed,
    Running,
}
