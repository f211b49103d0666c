/*
 * Shows one string from a list on a button, and each click steps to the next string, wrapping from
 * the last back to the first. When the index moves, SelectedChanged fires with the new index.
 * Clicks do nothing until IsClickable is true, and nothing while the list is empty. Setting Items
 * or Selected raises no event.
 */
namespace TransportApp
{
    public class PickerButton2 : Button
    {
        private bool isClickable;
        public bool IsClickable { get => isClickable; set => isClickable = value; }

        public int Selected
        {
            get { return selected; }
            set
            {
                // min > -1 means Items holds entries. For example, three items give min 0 and max
                // 2, so 2 is accepted, while 3 shows "Invalid" and sets selected to 0. With no
                // items, selected becomes -1.
                if (min > -1 && value >= min && value <= max)
                {
                    selected = value;
                    Text = items[selected];
                }
                else
                {
                    selected = min;
                    Text = "Invalid";
                }
            }
        }

        public event EventHandler<int>? SelectedChanged;
        private string[] items= [];

        public string[] Items
        {
            set {
                if(value != null && value.Length != 0)
                {
                    items = value;
                    Text = items[0];
                    min = 0;
                    max = items.Length-1;
                    selected = 0;
                }
                else
                {
                    items = [];
                    max = -1;
                    min = -1;
                    Text = "";
                }
            }
        }

        /// <summary>
        /// -1 in all three marks an empty list. Setting Items fills them from the array length.
        /// </summary>
        private int min = -1, max = -1, selected = -1;

        public PickerButton2()
        {
            this.Clicked += Forward_Clicked;
            IsClickable = false;
        }

        void Back_Clicked(object? sender, EventArgs e)
        {
            if (isClickable && min > -1)
            {
                int previous = selected;
                selected = (selected > min) ? selected - 1 : max;
                Text = items[selected];
                if (previous != selected)
                    SelectedChanged?.Invoke(this, selected);
            }
        }

        void Forward_Clicked(object? sender, EventArgs e)
        {
            if (isClickable && max > -1)
            {
                int previous = selected;
                selected = (selected < max) ? selected + 1 : min;
                Text = items[selected];
                // A single-entry list wraps onto itself, so a click changes nothing and no event
                // fires.
                if(previous != selected)
                    SelectedChanged?.Invoke(this, selected);
            }
        }
    }
}
