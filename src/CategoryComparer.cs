using PELDEBEX.Client.Framework.Business;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;

namespace PELDEBEX.Client.Email.Action
{
    /// <summary>
    /// This class implements a category comparer to allow the category list to be sorted.
    /// </summary>
    public class CategoryComparer : IComparer
    {
        /// <summary>
        /// The SortOrder instance variable.
        /// </summary>
        public SortOrder SortOrder;

        /// <summary>
        /// The constructor for the comparer.
        /// </summary>
        public CategoryComparer()
        {
            // Ascending by default so a fresh comparer sorts A to Z.
            SortOrder = SortOrder.Ascending;
        }



        /// <summary>
        /// The Compare method implementation.
        /// </summary>
        /// <param name="x">Any type of object to sort - it will be cast to CategoryItem</param>
        /// <param name="y">Any type of object to sort - it will be cast to CategoryItem</param>
        /// <returns>A -1 if sorting of given objects was not possible(necessary cast not possible); 0 if the items with
        /// same Category names are passed; or the result of a string comparison between the two Category names.</returns>
        public int Compare(object x, object y)
        {
            // Only an exact CategoryItem is compared; a subclass or other type yields -1 whichever
            // side it is on, so such items sort inconsistently. A null argument throws here.
            if (x.GetType() != typeof(CategoryItem))
            {
                return -1;
            }
            if (y.GetType() != typeof(CategoryItem))
            {
                return -1;
            }

            CategoryItem tempX, tempY;
            tempX = (CategoryItem)x;
            tempY = (CategoryItem)y;

            switch (SortOrder)
            {
                case SortOrder.Ascending:
                    // String.CompareTo is culture-sensitive; a null CategoryName on the left
                    // throws, on the right sorts as greater.
                    return tempX.CategoryName.CompareTo(tempY.CategoryName);
                case SortOrder.Descending:
                    // Swapping the operands reverses the order without negating, which avoids
                    // overflow on int.MinValue.
                    return tempY.CategoryName.CompareTo(tempX.CategoryName);
                // SortOrder.None treats every pair as equal, leaving the list order to the sort
                // algorithm.
                default:
                    return 0;
            }
        }
    }
}
