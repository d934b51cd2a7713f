/*
 * Competitor result states; Auto is first, so it is the enum's default value, 0.
 */
namespace MiniReader.Entities.Event {
    public enum ResultStatus {
        Auto,
        Inactive,
        Active,
        Finished,
        OK,
        DidNotStart,
        DidNotFinish,
        Disqualified,
        MissingPunch,
        Overtime,
        NotCompeting,
        SportingWithdrawal,
    }
}
