using System.Windows.Forms;

namespace ProgressBar
{
    public partial class ProgressBar : Form
    {
        public delegate void StopWrite();

        public delegate void Expectation(bool handler);

        public event StopWrite? StopWriteHandler;

        public event Expectation? ExpectationHandler;

        public ProgressBar()
        {
            InitializeComponent();
            FormClosing += ProgressBar_FormClosing;
        }

        /// <summary>
        /// Метод для обновления ProgressBar текущим процентом записи
        /// </summary>
        /// <param name="percentage">Текущий процент прогресса записи</param>
        public void UpdateWriteProgress(double percentage)
        {
            // Invoke для ProgressBar, чтобы избежать кросс поточных исключений
            if (WriteProgress.InvokeRequired)
            {
                // Invoke blocks the worker thread until the UI thread has applied the update.
                WriteProgress.Invoke((() =>
                {
                    WriteProgress.Minimum = 0;
                    WriteProgress.Maximum = 100;
                    // Values of 100 or more are clamped to 100, and fractions are truncated, e.g.
                    // 42.7 shows as bar 42.
                    WriteProgress.Value = percentage >= 100 ? 100 : (int)percentage;
                    // The label shows the raw double, so 42.7 reads "42.7%" while the bar sits at
                    // 42.
                    WriteInfo.Text = $"{percentage}%";
                }));
            }
            else
            {
                WriteProgress.Minimum = 0;
                WriteProgress.Maximum = 100;
                WriteProgress.Value = percentage >= 100 ? 100 : (int)percentage;
                WriteInfo.Text = $"{percentage}%";
            }
        }

        /// <summary>
        /// Закрывает окно по окончании записи, не спрашивая об остановке
        /// </summary>
        public void BarClose()
        {
            FormClosing -= ProgressBar_FormClosing;
            Close();
        }

        /// <summary>
        /// Обработчик для события закрытия формы
        /// </summary>
        /// <param name="sender">Ссылка на структуру объекта, вызвавшего событие</param>
        /// <param name="e">Доп. информация о событии</param>
        private void ProgressBar_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // A local copy keeps one handler for both the before and after calls, even if
            // subscribers change meanwhile.
            var expectationHandler = ExpectationHandler;

            if (expectationHandler is not null)
            {
                // True is raised before the dialog opens; false follows after either answer.
                expectationHandler(true);
            }

            DialogResult result = MessageBox.Show("Вы уверены, что хотите остановить запись?", "Подтверждение",
                MessageBoxButtons.YesNo);

            // Если пользователь подтвердил остановку, останавливаем запись и закрываем форму
            if (result == DialogResult.Yes)
            {
                if (expectationHandler != null)
                {
                    expectationHandler(false);
                }

                // Вызываем обработчик и ожидаем его выполнения
                StopWriteHandler?.Invoke();

                e.Cancel = false;
            }
            else if (result == DialogResult.No)
            {
                if (expectationHandler != null)
                {
                    expectationHandler(false);
                }

                // Cancelling keeps the window open and the write continues.
                e.Cancel = true;
            }
        }
    }
}
