// Client side of BaseControl: shows a profile property's value, or an editor for it after SwitchMode;
// GetValue gives "name=value;", or text holding "##INVALID##" when the value does not pass.
Type.registerNamespace('Catalyst.SharePoint.Controls');

Catalyst.SharePoint.Controls.BaseControl = function (element) {
    Catalyst.SharePoint.Controls.BaseControl.initializeBase(this, [element]);
    this._value = null;
    this._name = null;
    this._isRequired = false;
    this._displayName = null;
    this._serviceURL = null;
    this._editing = false;
    this._editor = null;
};

Catalyst.SharePoint.Controls.BaseControl.prototype = {
    initialize: function () {
        Catalyst.SharePoint.Controls.BaseControl.callBaseMethod(this, 'initialize');
        this.render();
    },

    get_value: function () { return this._value; },
    set_value: function (value) { this._value = value; },
    get_name: function () { return this._name; },
    set_name: function (value) { this._name = value; },
    get_isRequired: function () { return this._isRequired; },
    set_isRequired: function (value) { this._isRequired = value; },
    get_displayName: function () { return this._displayName; },
    set_displayName: function (value) { this._displayName = value; },
    get_serviceURL: function () { return this._serviceURL; },
    set_serviceURL: function (value) { this._serviceURL = value; },

    // Switches between showing the value and editing it; leaving the editor keeps what was typed.
    SwitchMode: function () {
        if (this._editing)
            this._value = this.readEditor();
        this._editing = !this._editing;
        this.render();
    },

    GetValue: function () {
        var value = this._editing ? this.readEditor() : this._value;
        var problem = this.validate(value || '');
        if (problem) {
            if (typeof lblErrorId != 'undefined')
                $get(lblErrorId).innerHTML += (this._displayName || this._name) + ' ' + problem + '<br />';
            return '##INVALID##';
        }
        // ';' separates the pairs, so a value can't hold one.
        return this._name + '=' + (value || '').replace(/;/g, ',') + ';';
    },

    render: function () {
        var element = this.get_element();
        element.innerHTML = '';
        if (this._editing) {
            this._editor = this.createEditor();
            element.appendChild(this._editor);
        }
        else {
            this._editor = null;
            element.appendChild(this.createView());
        }
    },

    createView: function () {
        return document.createTextNode(this._value || '');
    },

    createEditor: function () {
        var input = document.createElement('input');
        input.type = 'text';
        input.value = this._value || '';
        return input;
    },

    readEditor: function () {
        return this._editor ? this._editor.value : this._value;
    },

    // Null when the value passes, else why it does not.
    validate: function (value) {
        return this._isRequired && value.length == 0 ? 'is required.' : null;
    }
};

Catalyst.SharePoint.Controls.BaseControl.registerClass('Catalyst.SharePoint.Controls.BaseControl', Sys.UI.Control);

if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
