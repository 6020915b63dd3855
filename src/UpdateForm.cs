/*
 * Loading window for client updates; a null or empty message uses the localized updating text.
 */
namespace SXDWeiDuan
{
    /// <summary>
    /// 微端更新窗口（版本更新时显示）
    /// </summary>
    public class UpdateForm : LoadingForm
    {
        public UpdateForm(string message = "")
            : base(string.IsNullOrEmpty(message) ? Lang.Get("updating_client") : message)
        {
        }
    }
}
