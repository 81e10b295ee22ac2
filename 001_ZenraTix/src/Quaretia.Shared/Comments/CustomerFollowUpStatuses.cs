/*
 * Defines a fixed table of follow-up status codes 0 to 6 with their display texts; GetText
 * searches it in order and returns "--" for a value it does not hold.
 */
namespace Quaretia.Shared.Comments;

public sealed record CustomerFollowUpStatus(int Value, string Text);

public static class CustomerFollowUpStatuses
{
    public static IReadOnlyList<CustomerFollowUpStatus> All { get; } =
    [
        new(0, "潜在客户"),
        new(1, "建立联系"),
        new(2, "深度跟进"),
        new(3, "意向成交"),
        new(4, "成功下单"),
        new(5, "搁置跟进"),
        new(6, "无效客户")
    ];

    public static string GetText(int value)
    {
        foreach (var status in All)
        {
            if (status.Value == value)
            {
                return status.Text;
            }
        }

        return "--";
    }
}
