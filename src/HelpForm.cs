/*
 * Builds a fixed-size help dialog that lists the webhook scopes the program needs, grouped by
 * area, followed by notes on REST API limits. The constructor sets up the window, a bordered
 * scrolling panel and an OK button, then passes the panel to BuildContent. BuildContent stacks one
 * Label per text line from top to bottom, using a running Y offset that every local helper
 * advances. The order of the helper calls is therefore the order on screen.
 */
namespace FENVIVEX.BitrixDataSync;

// Справочное окно: какие вебхук-права нужны приложению. Помогает Администратору
// выдать вебхуку верный набор скоупов.
public sealed class HelpForm : Form
{
    public HelpForm()
    {
        Text = "Помощь";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(660, 540);

        var scroll = new Panel { Bounds = new Rectangle(12, 12, 636, 478), BorderStyle = BorderStyle.FixedSingle, AutoScroll = true };
        Controls.Add(scroll);

        var ok = new Button { Text = "OK", Bounds = new Rectangle(560, 500, 88, 32) };
        // Setting DialogResult closes the dialog when it is shown modally.
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        Controls.Add(ok);
        // OK is both the accept and the cancel button, so Enter and Esc both close the dialog with
        // the same result.
        AcceptButton = ok;
        CancelButton = ok;

        BuildContent(scroll);
    }

    private static void BuildContent(Panel panel)
    {
        var bodyFont = new Font("Segoe UI", 9F);
        var headFont = new Font("Segoe UI", 9.75F, FontStyle.Bold);
        var titleFont = new Font("Segoe UI", 11F, FontStyle.Bold);
        var dark = Color.FromArgb(51, 51, 51);

        // Layout — каждая строка становится Label, высота которого заранее
        // измеряется с переносом слов по ширине области.
        int Y = 8;
        // Each label's height comes from measuring the text with word wrap, so a long line gets a
        // taller label. Y then moves past it plus 5 pixels, so labels never overlap. Example: text
        // measured at 30 px with Y=8 gives a label at 8 that is 32 px tall, and the next Y is 43.
        void Lay(string text, int left, Font font, Color color)
        {
            // Empty text adds no label and only inserts a 6-pixel gap.
            if (text.Length == 0) { Gap(); return; }
            // Width is the panel's 636 px minus the left indent minus a 14-pixel right margin. A
            // left of 28 gives 594 px.
            var maxW = 636 - left - 14;
            var sz = TextRenderer.MeasureText(text, font, new Size(maxW, int.MaxValue), TextFormatFlags.WordBreak);
            // UseMnemonic is false so an ampersand in the text is shown as written instead of
            // marking an access key.
            var lbl = new Label
            {
                Text = text,
                Bounds = new Rectangle(left, Y, maxW, sz.Height + 2),
                Font = font,
                ForeColor = color,
                UseMnemonic = false
            };
            panel.Controls.Add(lbl);
            Y += sz.Height + 5;
        }
        void Gap() => Y += 6;
        void Title(string t) => Lay(t, 8, titleFont, Color.Black);
        void Section(string t) => Lay(t, 8, headFont, dark);
        void Para(string t) => Lay(t, 8, bodyFont, Color.Black);
        // Indents are 8 px for titles, sections and paragraphs, 28 px for steps and bullets, and
        // 40 px for notes under a bullet.
        void Step(string t) => Lay(t, 28, bodyFont, Color.Black);
        void Scope(string t) => Lay("•  " + t, 28, bodyFont, Color.Black);
        void Sub(string t) => Lay(t, 40, bodyFont, Color.Black);

        // --- Содержимое ---
        Title("ПРАВА ВЕБХУКА");
        Gap();
        // The explicit line breaks are included in the measurement, so the label's height counts
        // all three lines.
        Para("Для работы программы вебхукам обоих порталов\n(«Облачный Битрикс24» и «Коробочный Битрикс24»)\nнужно выдать следующие права (скоупы):");
        Gap();

        Section("Где выдать права:");
        Step("Настройки портала → Интеграции (Разработчикам)");
        Step("→ REST API → Входящий вебхук → Права доступа");
        Gap();

        Section("1) Задачи (task)");
        Scope("tasks.task.list — список задач");
        Scope("tasks.task.get — получить задачу");
        Scope("tasks.task.add — создать задачу");
        Scope("tasks.task.update — изменить задачу");
        Scope("tasks.task.delete — удалить задачу");
        Scope("tasks.task.files.attach — прикрепить файл к задаче");
        Scope("task.commentitem.getlist — комментарии задачи");
        Scope("task.commentitem.add — добавить комментарий");
        Scope("task.stages.get — стадии «Моего плана»");
        Scope("task.stages.add — добавить стадию «Моего плана»");
        Scope("task.stages.delete — удалить стадию «Моего плана»");
        Gap();

        Section("2) Чат и уведомления (im)");
        Scope("im.recent.list — список чатов");
        Scope("im.dialog.messages.get — история сообщений");
        Scope("im.chat.user.list — участники чата");
        Scope("im.message.add — отправить сообщение");
        Scope("im.chat.add — создать чат");
        Scope("im.chat.user.add — добавить участника");
        Scope("im.recent.hide — скрыть чат");
        Gap();

        Section("3) Пользователи (user)");
        Scope("user.get — список пользователей");
        Scope("user.current — текущий пользователь");
        Scope("user.update — изменить пользователя");
        Gap();

        Section("4) Диск (disk)");
        Scope("disk.storage.getList — список хранилищ");
        Scope("disk.folder.getChildren — содержимое папки");
        Scope("disk.folder.addSubFolder — создать подпапку");
        Scope("disk.folder.uploadFile — загрузить файл");
        Scope("disk.file.get — получить файл");
        Scope("disk.attachedObject.get — вложения задачи");
        Gap();

        Title("ВАЖНО ОБ ОГРАНИЧЕНИИ API");
        Gap();
        // Long bullets like this one wrap within the measured width and push the following lines
        // down.
        Scope("Чаты вытягиваются только у владельца вебхука. Это ограничение REST API Битрикс24: получить чаты и переписку других пользователей через API невозможно.");
        // Sub is indented past the bullet above it, so it reads as a continuation of that note.
        Sub("У остальных пользователей выгружаются задачи, файлы и аватары, а чаты и колонки «Моего плана» пропускаются.");
        Scope("Роботы (правила автоматизации) на стадиях «Моего плана» невозможно перенести: REST API не предоставляет методов чтения и записи роботов стадий канбана — они управляются только из интерфейса Битрикс24 (дизайнер роботов).");
    }
}
