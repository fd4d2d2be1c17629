/*
 * A selectable resolution entry for a drop-down: a checked flag and display text, each notifying
 * only when its value differs. Equality and hashing use Content alone.
 */
using Brireria.Base.Uitls.Models;
using System;
using System.Runtime.CompilerServices;

namespace Brireria.UI.Program.Models
{
    /// <summary>
    /// 分辨率下拉框项
    /// </summary>
    public class ResolutionItem : ViewModelBase
    {
        private bool _isChecked;
        private string _content;

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    RaisePropertyChanged("IsChecked");
                }
            }
        }

        /// <summary>
        /// 内容
        /// </summary>
        public string Content
        {
            get { return _content; }
            set
            {
                if (_content != value)
                {
                    _content = value;
                    RaisePropertyChanged("Content");
                }
            }
        }

        public override int GetHashCode()
        {
            // Content can change, so an item changed while it is stored in a hash set or
            // dictionary stays under its old hash.
            return System.HashCode.Combine(Content);
        }

        public override bool Equals(object obj)
        {
            // Two items with the same text are equal even if IsChecked differs.
            return obj is ResolutionItem item &&
                   Content == item.Content;
        }
    }
}
