// Client side of EmailControl: an e-mail address, shown as a mail link and checked for its form.
Type.registerNamespace('Catalyst.SharePoint.Controls');

Catalyst.SharePoint.Controls.EmailControl = function (element) {
    Catalyst.SharePoint.Controls.EmailControl.initializeBase(this, [element]);
};

Catalyst.SharePoint.Controls.EmailControl.prototype = {
    createView: function () {
        var link = document.createElement('a');
        link.href = 'mailto:' + (this._value || '');
        link.appendChild(document.createTextNode(this._value || ''));
        return link;
    },

    validate: function (value) {
        var problem = Catalyst.SharePoint.Controls.EmailControl.callBaseMethod(this, 'validate', [value]);
        if (!problem && value.length > 0 && !/^[^@\s]+@[^@\s]+\.[^@\s]+$/.test(value))
            problem = 'is not an e-mail address.';
        return problem;
    }
};

Catalyst.SharePoint.Controls.EmailControl.registerClass('Catalyst.SharePoint.Controls.EmailControl', Catalyst.SharePoint.Controls.BaseControl);

if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
