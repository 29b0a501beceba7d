/*
 * Start-up steps in declared order; None is last, so default(StartStep) is Camp, not None.
 */
namespace VikingColonies.Core
{
    public enum StartStep { Camp, BuilderHut, Worker, Longhouse, Food, Watchtower, CampLevel2, None }
}
