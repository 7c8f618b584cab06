using Prism.Events;
using System;

namespace BranoTro.UI.Events
{
    // ViewModel -> ViewModel notification to enable or disable the next button of an experiment
    public class RunViewEnableNextButtonEvent : PubSubEvent<(Guid instrumentGuid, bool isEnabled)>
    {
    }
}
