namespace IxtaTix
{
    // Таблица требований (строка табл. 5.4): свойства, правила значений и условные коды.
    public class Agr26Table
    {
        public string Id = "", Name = "", Entity = "";
        public Agr26Prop[] Props = new Agr26Prop[0];
        public Agr26Rule[] Rules;
        public Agr26When[] When;
    }

    // Свойство: Req — "optional", "if_sagr" (только при RUS_AGR_Phase = «САГР») или обязательное.
    public class Agr26Prop
    {
        public string Pset = "", Name = "", Type = "", Req = "";
        // тексты, допустимые вместо значения объявленного типа
        public string[] AltText;
    }

    // Правило значения: перечисление, коды, шаблон, «должно быть Да», номер этапа.
    public class Agr26Rule
    {
        public string Param = "", Pset = "";
        public string[] Enum;
        public string Ref;
        public string[] Codes;
        public string Re, Hint = "";
        public bool AbsentOk, IsTrue, Stage;
    }

    // Если IfP = IfV, то ThenP несёт один из кодов Codes.
    public class Agr26When
    {
        public string IfP = "", IfV = "", ThenP = "", Ref = "";
        public string[] Codes;
    }

    // Блок выбора таблицы: класс, раздел модели (null — любой), таблица T, условия (хотя бы одно).
    public class Agr26Sel
    {
        public string Entity = "", Model, T = "";
        public Agr26Cond[] Any;
    }

    // Условие: свойство есть, значение из списка V или с кодом из Pre.
    public class Agr26Cond
    {
        public string P = "";
        public bool Exists;
        public string[] V, Pre;
    }

    // Значение свойства: Bool — 'T', 'F' или 'U' для логических.
    public class Agr26Val
    {
        public string Pset, Type, Text;
        public char? Bool;
        public bool IsNull;
    }

    public class Agr26Issue
    {
        public string Param = "", Pset = "", Desc = "";
    }
}
