/*
 * Plain holder for the single note string that EditNoteViewModel edits.
 */
namespace ZallaNix.UIForm
{
    public class EditNoteModel
    {
        public EditNoteModel()
        {
        }

        public string Note { get; set; }
    }
}
