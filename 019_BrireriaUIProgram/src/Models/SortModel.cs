/*
 * A sort criterion: a property name and a direction, ascending unless another is given. Two
 * instances are equal when both key and direction match.
 */
using Brireria.Base.Uitls.Models;
using System;

namespace Brireria.UI.Program.Models
{
    public class SortModel : ViewModelBase
    {
        private string _sortKey;
        private SortType _sortType;

        public SortModel(string sortKey, SortType sortType = SortType.Asc)
        {
            _sortKey = sortKey;
            _sortType = sortType;
        }

        /// <summary>
        /// 用于排序的属性名
        /// </summary>
        public string SortKey
        {
            get => _sortKey;
            set => SetProperty(ref _sortKey, value);
        }

        /// <summary>
        /// 升序or降序
        /// </summary>
        public SortType SortType
        {
            get => _sortType;
            set => SetProperty(ref _sortType, value);
        }

        public override int GetHashCode()
        {
            // Both parts can change, so changing either one while stored in a hashed collection
            // leaves the entry under its old hash.
            return System.HashCode.Combine(SortKey, SortType);
        }

        public override bool Equals(object obj)
        {
            return obj is SortModel model &&
                   SortKey == model.SortKey &&
                   SortType == model.SortType;
        }
    }
}
