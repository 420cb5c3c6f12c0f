/*
 * Holds one queued toast: its title, its text, and the group and tag that Toast compares to
 * replace an older toast of the same kind.
 */
using System.Threading;

namespace UiNotification
{
    internal class ToastManagementItem
    {
        #region Initialize

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="title">トーストのタイトル</param>
        /// <param name="text">トーストのテキスト</param>
        /// <param name="group">表示グループ</param>
        /// <param name="tag">表示タグ</param>
        internal ToastManagementItem(string title, string text, string group, string tag)
        {
            Title = title;
            Text = text;
            Group = group;
            Tag = tag;
        }

        #endregion Initialize

        #region Property

        internal string Title { get; set; }
        internal string Text { get; set; }
        internal string Group { get; set; }
        internal string Tag { get; set; }

        /// <summary>
        /// Set only on the entry at the head of the queue while it is shown; it fires once to
        /// dismiss that toast and move the queue forward.
        /// </summary>
        internal System.Threading.Timer? Timer { get; set; }
        #endregion Property
    }
}
