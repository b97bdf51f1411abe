using System.Collections;
using System.Windows.Forms;

namespace KL_Firmware
{
    /// <summary>
    /// Экземпляры этого класса задают порядок сортировки и выполняют саму сортировку
    /// для элемента управления ListView
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        /// <summary>
        /// Задает номер столбца, по которому будет производиться сортировка
        /// </summary>
        private int ColumnToSort;
        /// <summary>
        /// Задает порядок сортировки (по возрастанию/по убыванию)
        /// </summary>
        private SortOrder OrderOfSort;
        /// <summary>
        /// Объект, выполняющий сравнение двух элементов
        /// </summary>
        private CaseInsensitiveComparer ObjectCompare;

        /// <summary>
        /// Конструктор. Задает порядок сортировки по умолчанию
        /// Сортирует по колонке 0, порядок сортировки не задан
        /// </summary>
        public ListViewColumnSorter()
        {
            // Инициализация по умолчанию
            ColumnToSort = 0;
            // With SortOrder.None, Compare returns 0 for every pair, so the list keeps no defined
            // order until Order is set.
            OrderOfSort = SortOrder.None;
            ObjectCompare = new CaseInsensitiveComparer();
        }

        /// <summary>
        /// Вызывает метод Compare объекта ObjectCompare для выполнения сравнения двух объектов.
        /// </summary>
        /// <param name="x">Первый элемент в сравнении</param>
        /// <param name="y">Второй элемент в сравнении</param>
        /// <returns>Результат сравнения Compare</returns>
        public int Compare(object x, object y)
        {
            int compareResult;
            ListViewItem listviewX, listviewY;

            // Приводим типы переменных
            listviewX = (ListViewItem)x;
            // Throws InvalidCastException if the ListView hands over anything but ListViewItem.
            listviewY = (ListViewItem)y;

            // Вычисляем и возвращаем требуемое сравнение
            decimal rx;
            decimal ry;

            // Both cells must parse as decimals for a numeric comparison, so "10" sorts after "9";
            // if either fails, both are compared as case-insensitive text.
            if (decimal.TryParse(listviewX.SubItems[ColumnToSort].Text, out rx)
                && decimal.TryParse(listviewY.SubItems[ColumnToSort].Text, out ry))
                compareResult = decimal.Compare(rx, ry);
            else
                compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);

            // Если надо, возвращаем значение в обратном порядке
            if (OrderOfSort == SortOrder.Ascending)
                return compareResult;
            else if (OrderOfSort == SortOrder.Descending)
                return (-compareResult);
            else
                return 0;
        }
        
        /// <summary>
        /// Проверьте или установите столбец (колонку) сортировки
        /// </summary>
        public int SortColumn
        {
            set
            {
                // No range check; an index beyond the columns fails later inside Compare.
                ColumnToSort = value;
            }
            get
            {
                return ColumnToSort;
            }
        }

        /// <summary>
        /// Проверьте или установите порядок сортировки (колонки)
        /// </summary>
        public SortOrder Order
        {
            set
            {
                OrderOfSort = value;
            }
            get
            {
                return OrderOfSort;
            }
        }
    }
}
