/*
 * Decides whether paid features may run by chaining login, license and strict revocation checks,
 * and turns a refusal into the matching dialog. EnsureUnlockedOrPromptLogin is the entry point. It
 * tries a fast snapshot decision first, then a local offline runtime, then EnsureLoggedInOnce
 * (which may open the login form), then EnsurePaidOrPromptPayment, and ends with the strict gate.
 * HasPaidLicense stores why it refused in _lastLicenseBlockReason, and EnsurePaidOrPromptPayment
 * sorts that text by substring matching to pick a device-limit, server-unavailable,
 * license-refresh, login or activation prompt. Two AppDomain slots act as process-wide flags: one
 * marks features unlocked, and one marks a login prompt as open.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    internal static class QuantumAccessGate
    {
        /// <summary>
        /// Reason for the latest refusal, written by HasPaidLicense and by the strict-gate step of
        /// EnsureUnlockedOrPromptLogin. EnsurePaidOrPromptPayment and BuildFriendlyLicenseTip read
        /// it straight after HasPaidLicense, so it is state passed between calls rather than a
        /// per-call result.
        /// </summary>
        private static string _lastLicenseBlockReason = "";
        /// <summary>
        /// Device counts shown by ShowDeviceLimitDialog and passed to AddAuthorizedDeviceForm.
        /// HasPaidLicense resets both to zero once the strict gate passes. While both are zero, the
        /// dialog leaves out the count line and OpenAddAuthorizedDeviceForm falls back to 1 of 1.
        /// </summary>
        private static int _lastMaxDevices = 0;
        private static int _lastActiveDevices = 0;

        /// <summary>
        /// Returns true only when the feature may run. A false result tells the caller to stop, and
        /// the user may already have seen a login, payment or activation dialog. The checks run
        /// from cheapest to most interactive, and the first one that allows or blocks decides.
        /// </summary>
        public static bool EnsureUnlockedOrPromptLogin(IWin32Window owner)
        {
            // If configuration fails, nothing else runs and no logging scope is opened.
            if (!MpCompatibilityRuntime.EnsureConfigured(owner)) return false;

            using (SaBinaryBlackBoxLog.BeginOperation("Auth", "EnsureUnlockedOrPromptLogin", "owner", owner != null ? owner.GetType().Name : ""))
            {
                // Exceptions from the fast path are swallowed, so a failure there falls through to
                // the full checks instead of blocking.
                try
                {
                    // v2.9.85: 反射这类高频业务动作优先走已验签 authorization snapshot，不在点击路径上执行完整授权刷新。
                    if (QuantumRevocationGuard.TryFastBusinessAllowedNoPrompt())
                    {
                        // Sets a process-wide unlocked flag that any code in the same AppDomain
                        // can read. A failure to set it is ignored and does not change the result.
                        try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                        SaBinaryBlackBoxLog.RecordAuthDecision("BusinessGate.FastAllowed", true, "verified-runtime-snapshot");
                        return true;
                    }
                }
                catch { }
                try
                {
                    QuantumAuthState.Reload();
                    // The offline runtime is tried only when there is no session, and it must
                    // still pass the strict gate before this returns true.
                    if (!QuantumAuthState.IsLoggedIn && QuantumRevocationGuard.TryAllowLocalOfflineRuntime(owner, true))
                    {
                        if (!QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner))
                        {
                            SaBinaryBlackBoxLog.RecordAuthDecision("BusinessGate.StrictBlocked", false, QuantumRevocationGuard.LastMessage);
                            return false;
                        }
                        SaBinaryBlackBoxLog.RecordAuthDecision("BusinessGate.LocalOfflineAllowed", true, "offline-runtime");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // After logging, the method continues to the interactive login step rather
                    // than failing.
                    SaBinaryBlackBoxLog.RecordException("Auth", "BusinessGate.OfflineCheckException", ex);
                }

                // This call may open the login dialog. A false result covers a cancelled login as
                // well as a deferred or suppressed prompt.
                if (!EnsureLoggedInOnce(owner))
                {
                    SaBinaryBlackBoxLog.RecordAuthDecision("BusinessGate.LoginBlocked", false, "login-required-or-cancelled");
                    return false;
                }

                // This runs HasPaidLicense, which sets _lastLicenseBlockReason, so the log entry
                // below records the same reason the user was shown.
                if (!EnsurePaidOrPromptPayment(owner))
                {
                    SaBinaryBlackBoxLog.RecordAuthDecision("BusinessGate.LicenseBlocked", false, _lastLicenseBlockReason);
                    return false;
                }

                // The strict gate runs again as the final check even after HasPaidLicense passed
                // it. A refusal here overwrites the stored reason with the gate's message.
                if (!QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner))
                {
                    _lastLicenseBlockReason = QuantumRevocationGuard.LastMessage;
                    SaBinaryBlackBoxLog.RecordAuthDecision("BusinessGate.StrictBlocked", false, _lastLicenseBlockReason);
                    return false;
                }

                SaBinaryBlackBoxLog.RecordAuthDecision("BusinessGate.Allowed", true, "ok");
                return true;
            }
        }


        /// <summary>
        /// Returns true when the login dialog should be held back because authorization is still
        /// settling. That happens when no fast offline decision exists, when the decision is not
        /// initialized, or when its reason is one of two transient codes; in each case a background
        /// validation is requested. An allowed decision, any other reason, or an exception returns
        /// false, so the prompt goes ahead.
        /// </summary>
        internal static bool ShouldDeferInteractiveLoginPrompt()
        {
            try
            {
                SaAuthorizationIntegrityGuard.FastOfflineDecision fast;
                if (!SaAuthorizationIntegrityGuard.TryGetFastOfflineDecision(out fast) || fast == null || !fast.Initialized)
                {
                    try { SaAuthorizationIntegrityGuard.RequestBackgroundValidation(); } catch { }
                    return true;
                }

                if (fast.Allowed)
                {
                    return false;
                }

                // The reason is trimmed and compared case-insensitively, so "
                // authorization_initializing " still matches.
                string reason = (fast.Reason ?? string.Empty).Trim();
                if (string.Equals(reason, "AUTHORIZATION_INITIALIZING", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(reason, "AUTH_FILE_REVALIDATION_REQUIRED", StringComparison.OrdinalIgnoreCase))
                {
                    try { SaAuthorizationIntegrityGuard.RequestBackgroundValidation(); } catch { }
                    try { SaBinaryBlackBoxLog.RecordAuthDecision("LoginPrompt.DeferredForTransientAuthorization", false, reason); } catch { }
                    return true;
                }
            }
            catch
            {
            }

            // Reaching here, including after a swallowed exception, means the prompt is not
            // deferred.
            return false;
        }

        /// <summary>
        /// Returns true when an existing session passes the strict gate, when the offline runtime
        /// passes it, or when the login dialog ends with OK or a live session. It returns false
        /// without any dialog when authorization is transient, when the network is unavailable, or
        /// when another login prompt is already open.
        /// </summary>
        public static bool EnsureLoggedInOnce(IWin32Window owner)
        {
            using (SaBinaryBlackBoxLog.BeginOperation("Auth", "EnsureLoggedInOnce"))
            {
                try
                {
                    QuantumAuthState.Reload();
                    if (QuantumAuthState.IsLoggedIn)
                    {
                        // A session that fails the strict gate does not return here. It falls
                        // through to the offline and login steps so the user can authorize again.
                        if (QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner))
                        {
                            SaBinaryBlackBoxLog.RecordAuthDecision("EnsureLoggedInOnce.AlreadyLoggedIn", true, "session-and-strict-gate");
                            return true;
                        }
                        SaBinaryBlackBoxLog.RecordAuthDecision("EnsureLoggedInOnce.ReauthorizationRequired", false, QuantumRevocationGuard.LastMessage);
                    }

                    if (QuantumRevocationGuard.TryAllowLocalOfflineRuntime(owner, true))
                    {
                        if (QuantumRevocationGuard.EnsureBusinessAllowedStrict(owner))
                        {
                            SaBinaryBlackBoxLog.RecordAuthDecision("EnsureLoggedInOnce.OfflineAllowed", true, "offline-runtime-and-strict-gate");
                            return true;
                        }
                    }

                    // 当前没有登录态时，如果 Authorization Integrity 的本地快速判定已经明确给出
                    // 不授权原因，就应直接进入登录流程，不能再卡在 AUTHORIZATION_INITIALIZING /
                    // AUTH_FILE_REVALIDATION_REQUIRED 这类瞬态状态上。
                    if (ShouldDeferInteractiveLoginPrompt())
                    {
                        SaBinaryBlackBoxLog.RecordAuthDecision("EnsureLoggedInOnce.TransientRecoveryPending", false, SaAuthorizationIntegrityGuard.LastReason);
                        return false;
                    }

                    // With no network a login cannot complete, so a background validation is
                    // requested instead of opening the dialog.
                    if (!QuantumRevocationGuard.IsComputerNetworkAvailableForRuntime())
                    {
                        try { SaAuthorizationIntegrityGuard.RequestBackgroundValidation(); } catch { }
                        SaBinaryBlackBoxLog.RecordAuthDecision("EnsureLoggedInOnce.OfflineNoLoginPrompt", false, QuantumRevocationGuard.LastMessage);
                        return false;
                    }

                    try
                    {
                        // If the slot holds true, a prompt is already showing and this call
                        // returns false rather than stacking a second dialog.
                        object globalObj = AppDomain.CurrentDomain.GetData("QUANTUM_LOGIN_PROMPT_OPEN_GLOBAL");
                        if (globalObj is bool && (bool)globalObj)
                        {
                            SaBinaryBlackBoxLog.RecordAuthDecision("EnsureLoggedInOnce.LoginPromptAlreadyOpen", false, "prompt-open");
                            return false;
                        }
                        // The finally block below clears the flag on every exit after this point,
                        // including the marshalled branch.
                        AppDomain.CurrentDomain.SetData("QUANTUM_LOGIN_PROMPT_OPEN_GLOBAL", true);
                    }
                    catch { }

                    Control uiOwner = null;
                    try
                    {
                        uiOwner = owner as Control;
                        // A form has to be shown on the thread that owns the owner control. Off
                        // that thread, the call re-enters itself synchronously through Invoke and
                        // returns its result, using FindForm to get the top-level form as owner.
                        if (uiOwner != null && uiOwner.InvokeRequired)
                        {
                            bool result = false;
                            uiOwner.Invoke(new Action(delegate
                            {
                                IWin32Window safeOwner = uiOwner.FindForm();
                                result = EnsureLoggedInOnce(safeOwner ?? owner);
                            }));
                            SaBinaryBlackBoxLog.RecordAuthDecision("EnsureLoggedInOnce.InvokedOnUi", result, result ? "ok" : "blocked");
                            return result;
                        }

                        using (QuantumLoginForm f = new QuantumLoginForm())
                        {
                            f.StartPosition = FormStartPosition.CenterScreen;
                            // TopMost keeps the dialog above other windows, and CenterScreen
                            // places it even when there is no owner.
                            f.TopMost = true;
                            f.ShowInTaskbar = false;

                            SaBinaryBlackBoxLog.Record("Auth", "LoginDialog.Opened", SaBinaryBlackBoxLog.Level.Info);
                            DialogResult dr = owner == null ? f.ShowDialog() : f.ShowDialog(owner);
                            // Reload only schedules background validation, so IsLoggedIn reflects
                            // the in-memory state as it stands after the dialog closes.
                            QuantumAuthState.Reload();
                            // Either signal counts as success. For example, a dialog closed with
                            // Cancel after a session was stored still yields true.
                            bool ok = (dr == DialogResult.OK) || QuantumAuthState.IsLoggedIn;
                            SaBinaryBlackBoxLog.RecordAuthDecision("LoginDialog.Result", ok, dr.ToString(), "isLoggedIn", QuantumAuthState.IsLoggedIn);
                            return ok;
                        }
                    }
                    finally
                    {
                        // Always resets the prompt flag; a failure to reset is swallowed.
                        try { AppDomain.CurrentDomain.SetData("QUANTUM_LOGIN_PROMPT_OPEN_GLOBAL", false); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the flow is logged and treated as not logged in.
                    SaBinaryBlackBoxLog.RecordException("Auth", "EnsureLoggedInOnce.Exception", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks the strict gate first, then takes one of two branches: the offline runtime when
        /// there is no session, or the full integrity check when there is one. On refusal it stores
        /// the reason in _lastLicenseBlockReason. On success it clears the reason and sets the
        /// unlocked flag.
        /// </summary>
        public static bool HasPaidLicense()
        {
            using (SaBinaryBlackBoxLog.BeginOperation("Auth", "HasPaidLicense"))
            {
                try
                {
                    // v2.9.92: Strict authorization must pass BEFORE any paid-local shortcut.
                    // 旧逻辑在反吊销/完整校验之前读取客户端本地 licenseValid，这会允许退款、设备下线
                    // 或服务器已吊销状态下仍误放行。现在最终门禁固定先跑 strict gate。
                    if (!QuantumRevocationGuard.EnsureBusinessAllowedStrict(null))
                    {
                        // The stored reason and device counts are left as they were apart from
                        // this message, because the resets below come after the gate.
                        _lastLicenseBlockReason = QuantumRevocationGuard.LastMessage;
                        SaBinaryBlackBoxLog.RecordAuthDecision("HasPaidLicense.StrictBlocked", false, _lastLicenseBlockReason);
                        return false;
                    }

                    _lastLicenseBlockReason = "";
                    _lastMaxDevices = 0;
                    _lastActiveDevices = 0;

                    QuantumAuthState.Reload();
                    if (!QuantumAuthState.IsLoggedIn)
                    {
                        if (QuantumRevocationGuard.TryAllowLocalOfflineRuntime(null, true))
                        {
                            try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                            _lastLicenseBlockReason = "";
                            SaBinaryBlackBoxLog.RecordAuthDecision("HasPaidLicense.Allowed", true, "offline-runtime");
                            return true;
                        }
                        // This text contains the login keyword and none of the earlier categories,
                        // so EnsurePaidOrPromptPayment routes it to the login message.
                        _lastLicenseBlockReason = "请先登录账号";
                        SaBinaryBlackBoxLog.RecordAuthDecision("HasPaidLicense.Blocked", false, _lastLicenseBlockReason);
                        return false;
                    }

                    // v2.9.92: 最终 strict gate 已经跑过；这里只保留完整授权编排兜底，
                    // 不再读取旧 licenseState.valid 当作放行捷径。
                    if (!SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false))
                    {
                        // The integrity guard's reason falls into whichever category its text
                        // matches, and into activation when it matches none.
                        _lastLicenseBlockReason = SaAuthorizationIntegrityGuard.LastReason;
                        SaBinaryBlackBoxLog.RecordAuthDecision("HasPaidLicense.IntegrityBlocked", false, _lastLicenseBlockReason);
                        return false;
                    }

                    try { AppDomain.CurrentDomain.SetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN", true); } catch { }
                    _lastLicenseBlockReason = "";
                    SaBinaryBlackBoxLog.RecordAuthDecision("HasPaidLicense.Allowed", true, "logged-in-and-integrity-valid");
                    return true;
                }
                catch (Exception ex)
                {
                    // The exception message is kept. Because IsServerTemporaryUnavailableReason
                    // matches words such as "request" or "connect", a network exception's message
                    // may be classed as server unavailable.
                    _lastLicenseBlockReason = "授权检查异常：\r\n" + ex.Message;
                    SaBinaryBlackBoxLog.RecordException("Auth", "HasPaidLicense.Exception", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true only when HasPaidLicense passes. Otherwise it shows one message chosen from
        /// the stored reason and returns false. The categories are tested in fixed order and the
        /// first match wins: device limit, server unavailable, local refresh, login, then
        /// activation. For example, a reason containing both "HTTP 503" and the login keyword gets
        /// the server-unavailable notice.
        /// </summary>
        public static bool EnsurePaidOrPromptPayment(IWin32Window owner)
        {
            using (SaBinaryBlackBoxLog.BeginOperation("Auth", "EnsurePaidOrPromptPayment"))
            {
                if (HasPaidLicense())
                {
                    SaBinaryBlackBoxLog.RecordAuthDecision("EnsurePaidOrPromptPayment.Allowed", true, "paid-license");
                    return true;
                }

                // Read immediately after HasPaidLicense so it reflects that call; null becomes
                // empty.
                string reason = _lastLicenseBlockReason ?? "";

                if (IsDeviceLimitReason(reason))
                {
                    SaBinaryBlackBoxLog.RecordAuthDecision("EnsurePaidOrPromptPayment.DeviceLimit", false, reason, "activeDevices", _lastActiveDevices, "maxDevices", _lastMaxDevices);
                    ShowDeviceLimitDialog(owner, reason);
                    return false;
                }

                if (IsServerTemporaryUnavailableReason(reason))
                {
                    SaBinaryBlackBoxLog.RecordAuthDecision("EnsurePaidOrPromptPayment.ServerUnavailable", false, reason);
                    SaBinaryBlackBoxLog.RecordCustomerMessage("Auth", "授权需要联网校验", "当前无法连接服务器，暂时无法完成授权校验。", "Information");
                    // This notice and the refresh notice below pass the same suppression key,
                    // "OFFLINE_AUTH_NOTICE".
                    QuantumPopupSuppressor.ShowWarningWithDailySuppress(
                        owner,
                        "当前无法连接服务器，暂时无法完成授权校验。\r\n\r\n" + reason,
                        "授权需要联网校验",
                        "OFFLINE_AUTH_NOTICE",
                        MessageBoxIcon.Information);
                    return false;
                }

                if (IsLocalLicenseRefreshReason(reason))
                {
                    SaBinaryBlackBoxLog.RecordAuthDecision("EnsurePaidOrPromptPayment.LocalRefreshNeeded", false, reason);
                    SaBinaryBlackBoxLog.RecordCustomerMessage("Auth", "功能未激活", "授权文件刷新失败", "Information");
                    QuantumPopupSuppressor.ShowWarningWithDailySuppress(
                        owner,
                        "授权文件刷新失败\r\n\r\n" + reason,
                        "功能未激活",
                        "OFFLINE_AUTH_NOTICE",
                        MessageBoxIcon.Information);
                    return false;
                }

                if (IsLoginReason(reason))
                {
                    SaBinaryBlackBoxLog.RecordAuthDecision("EnsurePaidOrPromptPayment.LoginRequired", false, reason);
                    SaBinaryBlackBoxLog.RecordCustomerMessage("Auth", "请先登录", "请先登录账号。", "Information");
                    MessageBox.Show(
                        owner,
                        "请先登录账号\r\n\r\n登录后即可查看和管理您的设备授权。",
                        "请先登录",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return false;
                }

                // Any reason matching no category, including an empty one, ends here with the
                // activation prompt.
                SaBinaryBlackBoxLog.RecordAuthDecision("EnsurePaidOrPromptPayment.ActivateCurrentDevice", false, reason);
                ShowActivateCurrentDeviceDialog(owner, reason);
                return false;
            }
        }

        /// <summary>
        /// The count line is added only if either counter is positive; with active 3 and max 3 it
        /// reads "3 台" for both. Answering Yes opens the add-device form.
        /// </summary>
        private static void ShowDeviceLimitDialog(IWin32Window owner, string reason)
        {
            string extra = "";
            if (_lastMaxDevices > 0 || _lastActiveDevices > 0)
            {
                extra = "\r\n\r\n当前已绑定设备："
                    + _lastActiveDevices.ToString()
                    + " 台\r\n授权设备上限："
                    + _lastMaxDevices.ToString()
                    + " 台";
            }

            string msg =
                "授权设备已达上限\r\n\r\n" +
                "当前账号的授权设备数量已用完。" +
                extra +
                "\r\n\r\n你可以增加授权设备，完成后即可在更多设备上使用。";

            DialogResult result = MessageBox.Show(
                owner,
                msg,
                "增加授权设备",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (result == DialogResult.Yes)
            {
                OpenAddAuthorizedDeviceForm(owner);
            }
        }

        /// <summary>
        /// Shows the reason verbatim when it has visible text, and a generic instruction otherwise.
        /// Answering Yes opens the activation form.
        /// </summary>
        private static void ShowActivateCurrentDeviceDialog(IWin32Window owner, string reason)
        {
            string msg;

            if (!string.IsNullOrWhiteSpace(reason))
            {
                msg =
                    "请先激活本设备\r\n\r\n" +
                    reason +
                    "\r\n\r\n是否现在打开激活窗口？";
            }
            else
            {
                msg =
                    "请先激活本设备\r\n\r\n" +
                    "当前账号还没有完成本设备授权。\r\n" +
                    "请在账户页点击“激活本设备”，完成后即可使用该功能。\r\n\r\n" +
                    "是否现在打开激活窗口？";
            }

            DialogResult result = MessageBox.Show(
                owner,
                msg,
                "功能未激活",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (result == DialogResult.Yes)
            {
                OpenActivateCurrentDeviceForm(owner);
            }
        }

        /// <summary>
        /// Off the owner's thread, it posts itself with BeginInvoke and returns at once, so the
        /// form opens later on the UI thread and the caller does not wait. Errors while opening are
        /// shown in an error box.
        /// </summary>
        private static void OpenActivateCurrentDeviceForm(IWin32Window owner)
        {
            try
            {
                Control uiOwner = owner as Control;

                if (uiOwner != null && uiOwner.InvokeRequired)
                {
                    uiOwner.BeginInvoke(new Action(delegate
                    {
                        IWin32Window safeOwner = uiOwner.FindForm();
                        OpenActivateCurrentDeviceForm(safeOwner ?? owner);
                    }));
                    return;
                }

                using (ActivateCurrentDeviceForm form = new ActivateCurrentDeviceForm())
                {
                    form.StartPosition = FormStartPosition.CenterParent;
                    if (owner == null)
                    {
                        form.ShowDialog();
                    }
                    else
                    {
                        form.ShowDialog(owner);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    owner,
                    "打开激活本设备窗口失败：\r\n" + ex.Message,
                    "激活本设备",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Marshals to the UI thread the same way as OpenActivateCurrentDeviceForm, then passes the
        /// stored device counts to the form.
        /// </summary>
        private static void OpenAddAuthorizedDeviceForm(IWin32Window owner)
        {
            try
            {
                Control uiOwner = owner as Control;

                if (uiOwner != null && uiOwner.InvokeRequired)
                {
                    uiOwner.BeginInvoke(new Action(delegate
                    {
                        IWin32Window safeOwner = uiOwner.FindForm();
                        OpenAddAuthorizedDeviceForm(safeOwner ?? owner);
                    }));
                    return;
                }

                // Fallbacks: with no counts this passes 1 and 1; with active 2 and max 0 it passes
                // 2 and 2, so max is never below zero or unset.
                int activeNow = _lastActiveDevices > 0 ? _lastActiveDevices : 1;
                int maxNow = _lastMaxDevices > 0 ? _lastMaxDevices : activeNow;

                using (AddAuthorizedDeviceForm form = new AddAuthorizedDeviceForm(owner, activeNow, maxNow))
                {
                    form.StartPosition = FormStartPosition.CenterParent;
                    if (owner == null)
                    {
                        form.ShowDialog();
                    }
                    else
                    {
                        form.ShowDialog(owner);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    owner,
                    "打开增加授权设备窗口失败：\r\n" + ex.Message,
                    "增加授权设备",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Case-insensitive substring test. Null or blank text is never a device-limit reason,
        /// which also holds for the other classifiers below.
        /// </summary>
        private static bool IsDeviceLimitReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;

            return
                reason.IndexOf("设备数已达上限", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("授权设备数量已用完", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("增加授权设备", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("更多设备", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsLocalLicenseRefreshReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;

            // 注意：不要把 tokenRevision/登录态不一致或本地授权 revision 不匹配误判成“需要激活本设备”。
            // 这类情况应触发云端校验/登录状态修正，而不是误导用户去激活设备。
            return
                reason.IndexOf("服务器已确认当前设备可用", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("授权文件", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("验签", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("sa.license", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("public.pem", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches any text containing the login keyword, so it only takes effect for reasons that
        /// no earlier category in EnsurePaidOrPromptPayment claimed.
        /// </summary>
        private static bool IsLoginReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;

            return reason.IndexOf("登录", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The English keywords are broad: "connect" also covers "connection", and any text
        /// containing "request" counts, so many network failure messages are treated as temporary.
        /// </summary>
        private static bool IsServerTemporaryUnavailableReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return false;

            return
                reason.IndexOf("服务器暂时无法确认", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("发送请求时出错", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("request", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("connect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("HTTP 500", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("HTTP 502", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("HTTP 503", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("HTTP 504", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the first value with visible text, trimmed. For example, (null, "  ", " a ")
        /// gives "a". A null array or no such value gives empty.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return "";
            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
            return "";
        }

        /// <summary>
        /// Builds a tip from the stored reason with the same wording as the dialogs, but without a
        /// server-unavailable branch. Here login is tested before local refresh, which is the
        /// reverse of EnsurePaidOrPromptPayment.
        /// </summary>
        private static string BuildFriendlyLicenseTip()
        {
            string reason = _lastLicenseBlockReason ?? "";

            if (IsDeviceLimitReason(reason))
            {
                return
                    "授权设备已达上限\r\n\r\n" +
                    "当前账号的授权设备数量已用完。\r\n" +
                    "请点击“增加授权设备”，完成后即可在更多设备上使用。";
            }

            if (IsLoginReason(reason))
            {
                return
                    "请先登录账号\r\n\r\n" +
                    "登录后即可查看和管理您的设备授权。";
            }

            if (IsLocalLicenseRefreshReason(reason))
            {
                return
                    "授权文件刷新失败\r\n\r\n" +
                    reason;
            }

            return
                "请先激活本设备\r\n\r\n" +
                "当前账号还没有完成本设备授权。\r\n" +
                "请在账户页点击“激活本设备”，完成后即可使用该功能。";
        }
    }
}
