/*
 * Holds one queued toast's title, text and the group and tag pair that Toast uses to find
 * duplicates, plus the timer Toast sets when the item is shown at the head of its list and
 * disposes on removal.
 */
using ReferenceSource;
using System.Threading;

namespace UiNotification
{
    // 本来は非インスタンスでもよいが、今後for文の回し方を変えたくなる場合があるため敢えてクラスにした。
    internal class ToastManagementItem
    {
        // 通知作成用、生存期間管理用のものであり必要なものがあれば書き加える。
        internal ToastManagementItem(string title, string text, string group, string tag)
        {
            Title = title;
            Text = text;
            Group = group;
            Tag = tag;
            return;
        }
        internal string Title { get; set; }
        internal string Text { get; set; }
        // group, tagペアは重複不可、重複する場合はスタックで消さないといけない。
        // あとで変更したくなるかもしれないのでペアを変えやすいようにクラス分けする。
        internal string Group { get; set; }
        internal string Tag { get; set; }
        // 表示そのものの問題があると連続表示するものはすぐに消えるのでTimerで管理する。
        internal Timer? Timer { get; set; }
    }
}
