// Stand-in for the Umbraco 13 back office's client: loads the server variables and the packages'
// scripts and stylesheets, then runs the 'umbraco' module with the host services the add-on calls.
(function () {
    'use strict';

    var host = '/umbraco/backoffice/host/';
    var app = angular.module('umbraco', []);

    app.factory('editorService', function () {
        var editors = [];
        return {
            editors: editors,
            open: function (model) { editors.push(model); },
            close: function () { editors.pop(); }
        };
    });

    app.factory('navigationService', function ($rootScope) {
        return { hideDialog: function () { $rootScope.$broadcast('bo-hide-dialog'); } };
    });

    app.controller('BackOfficeController', function ($scope, $http, $injector, editorService) {
        var bo = this;
        bo.editors = editorService.editors;

        function load() {
            return $http.get(host + 'trees').then(function (response) {
                bo.signedIn = true;
                bo.trees = response.data.map(function (tree) {
                    return { root: { id: '-1', name: tree.alias, nodeType: tree.entityType, tree: tree.alias } };
                });
            }, function () { bo.signedIn = false; });
        }

        bo.login = function () {
            $http.post(host + 'login', 'username=' + encodeURIComponent(bo.username) + '&password=' + encodeURIComponent(bo.password),
                { headers: { 'Content-Type': 'application/x-www-form-urlencoded' } })
                .then(load, function () { bo.error = 'Sign-in failed'; });
        };

        bo.open = function (node) {
            if (node.metaData && node.metaData.view && !node.metaData.disabled) bo.view = node.metaData.view;
            if (node.children) return node.children = null;
            $http.get(host + 'tree/' + node.tree + '?id=' + node.id).then(function (response) {
                node.children = response.data.map(function (child) { return angular.extend(child, { tree: node.tree }); });
            });
        };

        bo.showMenu = function (node) {
            $http.get(host + 'menu/' + node.tree + '?id=' + node.id).then(function (response) {
                bo.menu = { node: node, items: response.data.menuItems };
            });
        };

        bo.act = function (item) {
            var node = bo.menu.node;
            bo.menu = null;
            if (item.metaData.jsAction) {
                var action = item.metaData.jsAction.split('.');
                $injector.get(action[0])[action[1]]({ entity: node, action: item, treeAlias: node.tree });
            } else if (item.metaData.actionView) {
                bo.dialog = { view: item.metaData.actionView, title: item.metaData.dialogTitle, node: node };
            }
        };

        $scope.$on('bo-hide-dialog', function () { bo.dialog = null; });
        load();
    });

    function get(url) {
        return fetch(host + url).then(function (response) { return response.json(); });
    }

    Promise.all([get('servervariables'), get('manifests')]).then(function (loaded) {
        window.Umbraco = { Sys: { ServerVariables: loaded[0] } };
        loaded[1].stylesheets.forEach(function (href) {
            document.head.appendChild(Object.assign(document.createElement('link'), { rel: 'stylesheet', href: href }));
        });
        return loaded[1].scripts.reduce(function (previous, src) {
            return previous.then(function () {
                return new Promise(function (resolve, reject) {
                    document.head.appendChild(Object.assign(document.createElement('script'), { src: src, onload: resolve, onerror: reject }));
                });
            });
        }, Promise.resolve());
    }).then(function () { angular.bootstrap(document, ['umbraco']); });
})();
