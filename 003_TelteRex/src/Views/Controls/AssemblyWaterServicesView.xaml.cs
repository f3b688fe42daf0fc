/*
 * Collects validation errors raised by bindings inside the view and keeps ApplyServices enabled
 * only while none remain.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class AssemblyWaterServicesView:UserControl
{
    readonly HashSet<ValidationError> _errors=[];
    public AssemblyWaterServicesView()
    {
        InitializeComponent();
        AddHandler(Validation.ErrorEvent,new EventHandler<ValidationErrorEventArgs>((_,args)=>
        {
            if(args.Action==ValidationErrorEventAction.Added)_errors.Add(args.Error);else _errors.Remove(args.Error);
            // Re-evaluated on every add or remove, so correcting the last invalid field enables
            // the button again.
            ApplyServices.IsEnabled=_errors.Count==0;
        }));
    }
}
