/*
 * Holds a pinyin, title and text string, each empty by default, and returns only the title as its
 * string form.
 */
namespace ZenraTix.TransControls.Chat
{
    public class FastSendOutItem
    {

        public override string ToString()
        {
            return Title;
        }

        public string Pinyin { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;
       
        public string Text { get; set; } = string.Empty;

    }
}
