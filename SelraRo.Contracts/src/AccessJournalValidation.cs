/*
 * The rules an access-journal request meets before the client sends it and the server answers it:
 * one of the five operations, a page from 0 of 1 to 50 rows, the parent of a children page (only
 * the root has no id), a search of at least two characters, the id of a person or premise card,
 * and for events a person or a door and a period whose start lies before its end.
 */
namespace SelraRo.Contracts;

public static class AccessJournalValidation
{
    public const int MaxLimit = 50;

    /// <summary>Throws ArgumentException with a message for the operator when a rule is broken.</summary>
    public static void Validate(AccessJournalRequest request)
    {
        if (request.Operation is not ("children" or "search" or "person" or "premise" or "events"))
            throw new ArgumentException($"Неизвестный запрос журнала «{request.Operation}».");
        if (request.Page < 0 || request.Limit is < 1 or > MaxLimit)
            throw new ArgumentException($"Страница журнала: номер от 0, от 1 до {MaxLimit} строк.");
        var missing = request.Operation switch
        {
            "children" => string.IsNullOrEmpty(request.ParentKind) ||
                request.ParentKind != "root" && string.IsNullOrEmpty(request.ParentId)
                ? "Не указан раздел адресов." : null,
            "search" => (request.Query?.Trim().Length ?? 0) < 2 ? "Введите не менее двух символов" : null,
            "person" or "premise" => string.IsNullOrWhiteSpace(request.Object) ? "Не указан объект журнала." : null,
            _ => request.PersonId is null && request.DoorId is null ? "Выберите человека или дверь"
                : request.From is not { } from || request.To is not { } to || from >= to ? "Проверьте диапазон дат" : null
        };
        if (missing is not null) throw new ArgumentException(missing);
    }
}
