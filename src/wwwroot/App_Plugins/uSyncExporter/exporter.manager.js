(function () {
    'use strict';

    function uSyncExportManager(editorService) {
        return {
            // The jsAction of the import menu item on a tree's root.
            openImportDialog: function () {
                editorService.open({
                    view: Umbraco.Sys.ServerVariables.uSyncExporter.exporterPluginPath + '/import.html',
                    close: editorService.close
                });
            }
        };
    }

    angular.module('umbraco').factory('uSyncExportManager', uSyncExportManager);
})();
