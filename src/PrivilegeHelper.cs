/*
 * Reports whether the current process token belongs to the built-in Administrators role. Any
 * failure while getting the identity is returned as false.
 */
using System;
using System.Security.Principal;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 特权检查。<br />
    /// 补丁安装需要写入 HKLM 与执行系统更新组件，必须管理员权限；
    /// 这里只负责「判断」，不负责「提权」。
    /// </summary>
    public static class PrivilegeHelper
    {
        /// <summary>当前进程是否具有本地 Administrators 组的有效令牌。</summary>
        public static bool IsAdministrator()
        {
            try
            {
                // Checks the current process identity; the role is tested through
                // WindowsPrincipal.IsInRole against the built-in Administrator role.
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                if (identity == null) return false;
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                // 无法取得身份时按非管理员处理，由调用方给出指引
                return false;
            }
        }
    }
}
