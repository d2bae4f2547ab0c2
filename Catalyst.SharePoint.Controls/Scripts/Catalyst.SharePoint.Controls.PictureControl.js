// Client side of PictureControl: the picture whose address is the value, shown through
// PictureResizer.aspx beside the service; the editor lists the library's pictures that the service
// (serviceURL, LoadAllPictures) gives.
Type.registerNamespace('Catalyst.SharePoint.Controls');

Catalyst.SharePoint.Controls.PictureControl = function (element) {
    Catalyst.SharePoint.Controls.PictureControl.initializeBase(this, [element]);
};

Catalyst.SharePoint.Controls.PictureControl.prototype = {
    resizerURL: function (url) {
        var folder = this._serviceURL.substring(0, this._serviceURL.lastIndexOf('/') + 1);
        return folder + 'PictureResizer.aspx?ImageWidth=100&ImageHeight=100&ImageURL=' + encodeURIComponent(url);
    },

    createView: function () {
        if (!this._value)
            return document.createTextNode('(No Picture)');
        var image = document.createElement('img');
        image.src = this.resizerURL(this._value);
        image.alt = this._displayName || '';
        return image;
    },

    createEditor: function () {
        var select = document.createElement('select');
        var current = this._value || '';
        select.options[0] = new Option('(No Picture)', '');
        select.options[0].selected = true;
        Sys.Net.WebServiceProxy.invoke(this._serviceURL, 'LoadAllPictures', false, {}, function (pictures) {
            select.options.length = 0;
            for (var i = 0; i < pictures.length; i++) {
                var option = new Option(pictures[i].Name, pictures[i].URL);
                option.selected = pictures[i].URL == current;
                select.options[select.options.length] = option;
            }
        });
        return select;
    },

    readEditor: function () {
        return this._editor ? this._editor.value : this._value;
    }
};

Catalyst.SharePoint.Controls.PictureControl.registerClass('Catalyst.SharePoint.Controls.PictureControl', Catalyst.SharePoint.Controls.BaseControl);

if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
