/*
 * Declares two empty interfaces with no members to implement.
 */
namespace Plugin.Sdk.Interfaces {
    public interface IWorker { }

    public interface IGeneralConstantsService { }
}
