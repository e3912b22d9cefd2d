(function () {
    'use strict';

    function uSyncExporterService($http, $q) {
        var variables = Umbraco.Sys.ServerVariables;
        var base = variables.uSyncExporter.exporterService;
        var listeners = [];
        var hub = new signalR.HubConnectionBuilder().withUrl(variables.uSync.signalRHub).build();
        hub.on('Update', function (update) {
            listeners.forEach(function (listener) { listener(update); });
        });
        var started = hub.start().catch(angular.noop);

        function get(action) {
            return $http.get(base + action).then(function (response) { return response.data; });
        }

        function post(action, data, config) {
            return $http.post(base + action, data, config).then(function (response) { return response.data; });
        }

        // Posts the step request again with the returned id, step and page until the run is
        // complete or a step fails; the hub connection's id is the client id for progress messages.
        function runSteps(action, request, onProgress) {
            return $q.when(started).then(function next() {
                request.clientId = hub.connectionId;
                return post(action, request).then(function (result) {
                    onProgress(result);
                    if (result.exportComplete || !result.response.success) return result;
                    request.id = result.id;
                    request.stepIndex = result.stepIndex;
                    request.request.pageNumber = result.nextPage;
                    return next();
                });
            });
        }

        function download(id, name) {
            return $http.post(base + 'GetExport', { id: id, name: name, request: {} }, { responseType: 'blob' }).then(function (response) {
                var link = document.createElement('a');
                link.href = URL.createObjectURL(response.data);
                link.download = name + '.usync';
                link.click();
            });
        }

        return {
            onUpdate: function (listener) { listeners.push(listener); },
            isLicenced: function () { return get('IsLicenced'); },
            getSettings: function () { return get('GetSettings'); },
            getExporters: function () { return get('GetExporters'); },

            exportItems: function (items, name, options, onProgress) {
                return post('GetSyncItems', items).then(function (syncItems) {
                    return runSteps('CreateExport', { name: name, request: { items: syncItems, options: options } }, onProgress);
                }).then(function (result) {
                    return result.response.success ? download(result.id, name) : $q.reject(result.response.message || 'Nothing to export');
                });
            },

            upload: function (file) {
                var form = new FormData();
                form.append('file', file);
                form.append('clientId', hub.connectionId || '');
                return post('UploadFile', form, { headers: { 'Content-Type': undefined }, transformRequest: angular.identity });
            },

            reportPack: function (id, onProgress) {
                return runSteps('ReportPack', { id: id, request: {} }, onProgress);
            },

            importPack: function (id, createRestore, onProgress) {
                return runSteps('ImportPack', { id: id, createRestore: createRestore, request: {} }, onProgress);
            }
        };
    }

    angular.module('umbraco').factory('uSyncExporterService', uSyncExporterService);
})();
