// Client side of StringControl: a line of text (BaseControl's editor as it is).
Type.registerNamespace('Catalyst.SharePoint.Controls');

Catalyst.SharePoint.Controls.StringControl = function (element) {
    Catalyst.SharePoint.Controls.StringControl.initializeBase(this, [element]);
};

Catalyst.SharePoint.Controls.StringControl.registerClass('Catalyst.SharePoint.Controls.StringControl', Catalyst.SharePoint.Controls.BaseControl);

if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
