/*
 * Contract for reading and adding guide steps tied to a revision Guid, with separate methods for
 * setup and finish steps; DBController implements it with two tables.
 */
using Model.Test;
using System;
using System.Collections.ObjectModel;

namespace DatabaseHandler.Tables
{
    /// <summary>
    /// Setup and finishing steps per revision.
    /// </summary>
    public interface Guides
    {
        ObservableCollection<Guide> GetSetupGuides(Guid revRefId);
        int CreateSetupGuide(Guide guide, Guid revRefId);

        ObservableCollection<Guide> GetFinishGuides(Guid revRefId);
        int CreateFinishGuide(Guide guide, Guid revRefId);
    }
}
